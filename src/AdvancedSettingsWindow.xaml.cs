/*
 * Dialog for choosing CPU or GPU mode: the constructor normalizes the incoming mode and checks the
 * matching radio button, and Save reads the buttons back into SelectedAiMode.
 */
using System;
using System.Windows;

namespace LordaVik
{
    /// <summary>
    /// 高级设置对话框：选择 AI 运算模式（CPU / GPU）。
    /// </summary>
    public partial class AdvancedSettingsWindow : Window
    {
        public string SelectedAiMode { get; private set; }

        public AdvancedSettingsWindow(string currentMode)
        {
            InitializeComponent();
            // 规整化输入值
            SelectedAiMode = string.Equals(currentMode, "gpu", StringComparison.OrdinalIgnoreCase) ? "gpu" : "cpu";
            GpuModeRadio.IsChecked = (SelectedAiMode == "gpu");
            CpuModeRadio.IsChecked = (SelectedAiMode != "gpu");
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so an unset GPU radio also yields "cpu".
            SelectedAiMode = GpuModeRadio.IsChecked == true ? "gpu" : "cpu";
            DialogResult = true;
        }
    }
}
