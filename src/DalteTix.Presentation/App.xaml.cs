using System.IO;
using System.Windows;
using DalteTix.Infrastructure;
using DalteTix.Presentation.Views;

namespace DalteTix.Presentation;

public partial class App : System.Windows.Application
{
    public static ServiceContainer Services { get; private set; } = null!;

    private async void OnStartup(object sender, StartupEventArgs e)
    {
        // The database file sits under the user's LocalApplicationData, so each Windows user
        // account gets its own DalteTix data.
        var databasePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalteTix", "daltetix.db");
        // Assigned before any window opens because every view reads App.Services; the null!
        // initializer holds only until this line.
        Services = new ServiceContainer(databasePath);
        await Services.InitializeAsync();
        // Runs only after InitializeAsync completes, so the login window never sees an
        // uninitialized container.
        ShowLogin();
    }

    /// <summary>Muestra el inicio de sesión y, tras entrar, la ventana principal; cerrar el inicio de sesión termina el programa.</summary>
    public static void ShowLogin()
    {
        if (new LoginWindow().ShowDialog() == true)
            new MainWindow().Show();
        else
            Current.Shutdown();
    }
}
