/*
 * Forwards the window's load and selection changes to the view model, which loads facilities and
 * simulators. Its ConfigurationSaved and ConfigurationSkipped events end the modal dialog with
 * true or false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WpfLockscreen.ViewModels;

namespace WpfLockscreen.Views;

/// <summary>
/// Facility and simulator choice. Shown modally; its result is true when the configuration was
/// saved, false when skipped or closed.
/// </summary>
public partial class SimulatorSelectionWindow : Window
{
    private readonly SimulatorSelectionWindowViewModel _viewModel;

    public SimulatorSelectionWindow(SimulatorSelectionWindowViewModel viewModel)
    {
        InitializeComponent();

        _viewModel = viewModel;
        DataContext = viewModel;

        _viewModel.ConfigurationSaved += OnConfigurationSaved;
        _viewModel.ConfigurationSkipped += OnConfigurationSkipped;
        // Both handlers are removed on close, so the view model no longer refers to this window.
        Closed += (_, _) =>
        {
            _viewModel.ConfigurationSaved -= OnConfigurationSaved;
            _viewModel.ConfigurationSkipped -= OnConfigurationSkipped;
        };
    }

    /// <summary>
    /// The view model is initialized only after the window has loaded.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.InitializeAsync();
    }

    private void Facility_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _viewModel.OnFacilitySelectionChanged();
    }

    private void Simulator_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _viewModel.OnSimulatorSelectionChanged();
    }

    private void OnConfigurationSaved(object? sender, EventArgs e)
    {
        DialogResult = true;
    }

    private void OnConfigurationSkipped(object? sender, EventArgs e)
    {
        // A false DialogResult closes the dialog; closing it any other way also makes ShowDialog
        // return false.
        DialogResult = false;
    }
}
