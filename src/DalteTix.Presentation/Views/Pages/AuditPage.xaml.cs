/*
 * Shows audit log entries in a grid and narrows them as the user types. Entries are fetched once,
 * when the page loads, into a cached list, and each filter change rebuilds the grid source from
 * that cache without calling the service again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DalteTix.Domain.Entities;

namespace DalteTix.Presentation.Views.Pages;

public partial class AuditPage : Page
{
    private List<AuditLog> _logs = new();

    public AuditPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Until this finishes, _logs is empty, so typing early matches nothing.
        _logs = (await App.Services.Audit.GetRecentAsync(200)).ToList();
        GridAudit.ItemsSource = _logs;
    }

    private void OnFilter(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            // Both the query and each field are lowercased, so "Admin" matches "admin".
            var q = tb.Text.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(q))
            {
                GridAudit.ItemsSource = _logs;
                return;
            }
            // A null field counts as no match, and each keystroke hands the grid a new list.
            GridAudit.ItemsSource = _logs.Where(l =>
                (l.Username?.ToLowerInvariant().Contains(q) ?? false) ||
                (l.Entidad?.ToLowerInvariant().Contains(q) ?? false) ||
                (l.Operacion?.ToLowerInvariant().Contains(q) ?? false) ||
                (l.Razon?.ToLowerInvariant().Contains(q) ?? false) ||
                (l.ValorNuevo?.ToLowerInvariant().Contains(q) ?? false)).ToList();
        }
    }
}
