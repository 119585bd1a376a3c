/*
 * Shows a small modal prompt built in code and returns the typed text when it is confirmed.
 * ShowDialog builds a fixed-size window with the description and Ok/Cancel buttons on top and a
 * text box below. It then blocks until a button or key handler records the choice in PressedButton
 * and closes the window, and maps that choice to the result. The window and the choice live in
 * static fields shared by every call.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace Vis2NodeTrix {
  internal static class InputBox {
    private static Window dialogWindow;
    private static InputBoxResult PressedButton = InputBoxResult.Default;

    public static string ShowDialog(string title, string description, string defaultInputValue) {
      StackPanel mainPanel = new StackPanel() { Margin = new Thickness(5) };
      StackPanel horPanel = new StackPanel() { Orientation = Orientation.Horizontal };
      StackPanel textBoxPanel = new StackPanel();
      mainPanel.Children.Add(horPanel);
      mainPanel.Children.Add(textBoxPanel);

      StackPanel vLeft = new StackPanel() { Width = 215, Margin = new Thickness(2.5) }, vRight = new StackPanel() { Width = 75, Orientation = Orientation.Vertical };
      horPanel.Children.Add(vLeft);
      horPanel.Children.Add(vRight);
      dialogWindow = new Window() {
          Title = title,
          WindowStartupLocation = WindowStartupLocation.CenterOwner,
          WindowStyle = WindowStyle.ThreeDBorderWindow,
          ResizeMode = ResizeMode.NoResize,
          Width = 315,
          Height = 120,
          Content = mainPanel,
          ShowInTaskbar = false,
          Background = Brushes.LightGray
      };

      var txtBlock = new TextBlock() { Text = description, TextWrapping = TextWrapping.Wrap, MaxHeight = 50 };
      var inputTxtBox = new TextBox() { Text = defaultInputValue };
      var OkBtn = new Button() { Content = "Ok", Margin = new Thickness(0, 0, 0, 5) };
      var CancelBtn = new Button() { Content = "Abbrechen", Margin = new Thickness(0, 0, 0, 5) };

      OkBtn.Click += new RoutedEventHandler(OkButton_Click);
      CancelBtn.Click += new RoutedEventHandler(CancelButton_Click);
      dialogWindow.KeyDown += dialogWindow_KeyDown;

      vLeft.Children.Add(txtBlock);
      textBoxPanel.Children.Add(inputTxtBox);
      vRight.Children.Add(OkBtn);
      vRight.Children.Add(CancelBtn);

      // Reset before each show, so a window closed from its title bar, which records no choice,
      // returns String.Empty rather than an earlier call's result.
      PressedButton = InputBoxResult.Default;
      inputTxtBox.Focus();
      inputTxtBox.SelectAll();
      // Blocks until one of the handlers below closes the window.
      dialogWindow.ShowDialog();

      // A confirmed empty entry and a cancellation both yield String.Empty.
      switch (PressedButton) {
        case InputBoxResult.Ok:
          return inputTxtBox.Text;
        case InputBoxResult.Cancel:
          return String.Empty;
        default:
          return String.Empty;
      }
    }

    private static void OkButton_Click(object sender, RoutedEventArgs e) {
      PressedButton = InputBoxResult.Ok;
      dialogWindow.Close();
    }
    
    private static void CancelButton_Click(object sender, RoutedEventArgs e) {
      PressedButton = InputBoxResult.Cancel;
      dialogWindow.Close();
    }

    /// <summary>
    /// Enter confirms and Escape cancels; other keys are ignored here.
    /// </summary>
    private static void dialogWindow_KeyDown(object sender, KeyEventArgs e) {
      switch (e.Key) {
        case Key.Return:
          PressedButton = InputBoxResult.Ok;
          dialogWindow.Close();
          break;
        case Key.Escape:
          PressedButton = InputBoxResult.Cancel;
          dialogWindow.Close();
          break;
      }
    }

    /// <summary>
    /// Default marks a window closed without Ok, Cancel, Enter or Escape.
    /// </summary>
    private enum InputBoxResult {
      Ok,
      Cancel,
      Default
    };
  }
}
