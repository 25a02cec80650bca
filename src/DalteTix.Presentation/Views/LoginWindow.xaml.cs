/*
 * Sign-in window that also offers registration of the first account. On load, if no accounts
 * exist, the registration panel is expanded. A successful login sets DialogResult true, which
 * closes the window. A successful registration signs the new account in through the same login
 * handler.
 */
using System.Windows;

namespace DalteTix.Presentation.Views;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!await App.Services.Auth.HasUsersAsync())
        {
            TxtMensaje.Text = "No hay cuentas registradas. Cree la primera cuenta para comenzar.";
            PanelRegistro.IsExpanded = true;
        }
    }

    private bool ValidateCredentials()
    {
        // The username must contain non-whitespace text. The password only has to be non-empty and
        // is never trimmed, so spaces in it are kept.
        if (string.IsNullOrWhiteSpace(TxtUsuario.Text) || string.IsNullOrEmpty(TxtPassword.Password))
        {
            MessageBox.Show("Usuario y Contraseña son obligatorios.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        return true;
    }

    private async void OnLogin(object sender, RoutedEventArgs e)
    {
        if (!ValidateCredentials()) return;

        var result = await App.Services.Auth.LoginAsync(TxtUsuario.Text.Trim(), TxtPassword.Password);
        if (!result.Success)
        {
            TxtMensaje.Text = result.ErrorMessage;
            return;
        }
        // Setting DialogResult closes the dialog and makes ShowDialog return true, so
        // App.ShowLogin goes on to open the main window.
        DialogResult = true;
    }

    private async void OnRegister(object sender, RoutedEventArgs e)
    {
        if (!ValidateCredentials()) return;
        if (string.IsNullOrWhiteSpace(TxtNombre.Text) || string.IsNullOrWhiteSpace(TxtApellidos.Text))
        {
            MessageBox.Show("Nombre y Apellidos son obligatorios.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var email = string.IsNullOrWhiteSpace(TxtEmail.Text) ? null : TxtEmail.Text.Trim();
        var registered = await App.Services.Auth.RegisterAsync(
            TxtUsuario.Text.Trim(), TxtPassword.Password, TxtNombre.Text, TxtApellidos.Text, email);
        if (!registered.Success)
        {
            TxtMensaje.Text = registered.ErrorMessage;
            return;
        }
        // Reuses the login handler with the same fields. That handler validates again before
        // signing in.
        OnLogin(sender, e);
    }
}
