// Replacement for Ookii.Dialogs.Wpf's TaskDialog: a WPF window with the instruction, content, expandable details and the buttons.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Ookii.Dialogs.Wpf
{
    /// <summary>
    /// Only four of the library's button types exist here; the library also has Custom, Retry and
    /// Close.
    /// </summary>
    public enum ButtonType
    {
        Ok,
        Yes,
        No,
        Cancel
    }

    public class TaskDialogButton
    {
        public TaskDialogButton(ButtonType type)
        {
            ButtonType = type;
        }

        public ButtonType ButtonType { get; }

        public string Text
        {
            get
            {
                // Standard buttons get fixed English captions here, while the library passes them
                // to the Windows task dialog, which shows the system's own localized captions.
                switch (ButtonType)
                {
                    case ButtonType.Ok:
                        return "OK";
                    default:
                        return ButtonType.ToString();
                }
            }
        }
    }

    public class TaskDialog : IDisposable
    {
        public string WindowTitle { get; set; }

        public string MainInstruction { get; set; }

        public string Content { get; set; }

        public string ExpandedInformation { get; set; }

        /// <summary>
        /// Lets the window be closed without a button when there is no Cancel button.
        /// </summary>
        public bool AllowDialogCancellation { get; set; }

        public Collection<TaskDialogButton> Buttons { get; } = new Collection<TaskDialogButton>();

        public TaskDialogButton ShowDialog()
        {
            return ShowDialog(null);
        }

        /// <summary>
        /// Returns the clicked button; closing the window returns the Cancel button, or null when
        /// there is none.
        /// </summary>
        public TaskDialogButton ShowDialog(Window owner)
        {
            TaskDialogButton result = null;
            TaskDialogButton cancelButton = null;
            foreach (TaskDialogButton button in Buttons)
            {
                if (button.ButtonType == ButtonType.Cancel)
                {
                    cancelButton = button;
                }
            }

            var panel = new StackPanel { Margin = new Thickness(12) };
            if (!string.IsNullOrEmpty(MainInstruction))
            {
                panel.Children.Add(new TextBlock { Text = MainInstruction, FontSize = 16, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            }
            if (!string.IsNullOrEmpty(Content))
            {
                panel.Children.Add(new TextBlock { Text = Content, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            }
            if (!string.IsNullOrEmpty(ExpandedInformation))
            {
                panel.Children.Add(new Expander { Header = "Details", Content = new TextBlock { Text = ExpandedInformation, TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 0, 0, 8) });
            }
            var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            panel.Children.Add(buttonPanel);

            var window = new Window
            {
                Title = WindowTitle,
                Content = panel,
                SizeToContent = SizeToContent.WidthAndHeight,
                MaxWidth = 520,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = owner == null,
                WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
            };
            if (owner != null)
            {
                window.Owner = owner;
            }
            foreach (TaskDialogButton button in Buttons)
            {
                var control = new Button { Content = button.Text, MinWidth = 75, Margin = new Thickness(8, 0, 0, 0), IsCancel = button == cancelButton };
                control.Click += (s, e) =>
                {
                    result = button;
                    window.Close();
                };
                buttonPanel.Children.Add(control);
            }
            window.Closing += (s, e) =>
            {
                if (result == null && cancelButton == null && !AllowDialogCancellation)
                {
                    e.Cancel = true;
                }
            };
            window.ShowDialog();
            return result ?? cancelButton;
        }

        public void Dispose()
        {
        }
    }
}
