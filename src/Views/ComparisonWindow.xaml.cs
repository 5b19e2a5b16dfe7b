/*
 * Comparison window; its constructor only loads the XAML-defined layout.
 */
using System.Windows;

namespace PelneFen.Views;

public partial class ComparisonWindow : Window
{
    public ComparisonWindow()
    {
        InitializeComponent();
    }
}
