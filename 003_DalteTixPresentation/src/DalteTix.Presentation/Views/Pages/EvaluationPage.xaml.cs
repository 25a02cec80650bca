namespace DalteTix.Presentation.Views.Pages;

using DalteTix.Domain.Entities;
using DalteTix.Presentation.Helpers;
using System.Windows;
using System.Windows.Controls;

public class AssignmentRow
{
    public string GroupName { get; set; } = "";
    public string SubjectName { get; set; } = "";
    public string PartialName { get; set; } = "";
    public string Status { get; set; } = "";
}
