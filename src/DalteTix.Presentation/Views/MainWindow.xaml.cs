/*
 * Main shell that shows pages in a frame and handles logout. Each navigation button carries a text
 * Tag that selects a new page instance. Closing the window ends the application, unless the close
 * came from logout; in that case the login window is shown again.
 */
using System.Windows;
using System.Windows.Controls;
using DalteTix.Presentation.Views.Pages;

namespace DalteTix.Presentation.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// True only while logout is closing this window, so OnClosed does not shut the application
    /// down.
    /// </summary>
    private bool _loggingOut;

    public MainWindow()
    {
        InitializeComponent();
        MainFrame.Navigate(new DashboardPage());
    }

    private void OnNavigate(object sender, RoutedEventArgs e)
    {
        // An unknown or missing Tag falls back to the dashboard. Every click builds a fresh page
        // instance.
        Page page = ((Button)sender).Tag switch
        {
            "Grupos" => new GroupsPage(),
            "Alumnos" => new StudentsPage(),
            "Materias" => new SubjectsPage(),
            "Asistencia" => new AttendancePage(),
            "Actividades" => new ActivitiesPage(),
            "Bitacora" => new DisciplinePage(),
            "Evaluacion" => new EvaluationPage(),
            "Calificaciones" => new GradeBookPage(),
            "ImportarExportar" => new ImportExportPage(),
            "Auditoria" => new AuditPage(),
            "Configuracion" => new ConfigurationPage(),
            _ => new DashboardPage()
        };
        MainFrame.Navigate(page);
    }

    private void OnLogout(object sender, RoutedEventArgs e)
    {
        App.Services.Auth.Logout();
        // Must be set before Close, because OnClosed runs inside Close and reads this flag.
        _loggingOut = true;
        Close();
        App.ShowLogin();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        if (!_loggingOut) System.Windows.Application.Current.Shutdown();
    }
}
