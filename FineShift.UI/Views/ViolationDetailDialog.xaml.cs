/*
 * Shows rule-violation alerts in a grid under a summary banner. The full list is kept once, and
 * each radio-button change rebinds the grid to every alert or to only the Critical or Warn ones.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FineShift.Application.Services;

namespace FineShift.UI.Views
{
    public partial class ViolationDetailDialog : Window
    {
        private readonly List<RuleViolationAlert> _allAlerts;

        public ViolationDetailDialog(List<RuleViolationAlert> alerts, double complianceRate, int criticalCount, int warnCount)
        {
            InitializeComponent();

            // A null alert list is treated as empty, so filtering never has to handle null.
            _allAlerts = alerts ?? new List<RuleViolationAlert>();

            // サマリーバナーの設定
            ComplianceText.Text = $"{complianceRate:F1}%";
            // The counts are shown as passed in and are not recomputed from the alerts.
            CriticalText.Text = criticalCount.ToString();
            WarnText.Text = warnCount.ToString();

            // 初期状態は全件を表示
            ApplyFilter();
        }

        private void Filter_Checked(object sender, RoutedEventArgs e)
        {
            ApplyFilter();
        }

        /// <summary>
        /// ラジオボタンの選択状態に基づき、アラート一覧のグリッドをフィルタリングする
        /// </summary>
        private void ApplyFilter()
        {
            // Checked events can fire while InitializeComponent is still loading the XAML, before
            // the grid or the alert list exists, so the filter returns early.
            if (AlertGrid == null || _allAlerts == null) return;

            if (RadioCritical?.IsChecked == true)
            {
                // Severity must match exactly, so alerts with any other severity show only under
                // the all option.
                AlertGrid.ItemsSource = _allAlerts.Where(a => a.Severity == "Critical").ToList();
            }
            else if (RadioWarn?.IsChecked == true)
            {
                AlertGrid.ItemsSource = _allAlerts.Where(a => a.Severity == "Warn").ToList();
            }
            else
            {
                // The all option binds the stored list directly rather than a filtered copy.
                AlertGrid.ItemsSource = _allAlerts;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
