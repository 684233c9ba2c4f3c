/*
 * Builds the pre-defined shift grid's columns in code: a read-only staff name column followed by
 * one template column per DayHeaders entry, with each cell bound by index into the row's Days
 * list. The columns are rebuilt, together with a fresh set of active holiday dates from
 * App.DbContext, when the DataContext becomes a PreDefinedShiftViewModel and whenever that model
 * reports a CalendarRows change. Header text is red for holidays and Sundays and blue for
 * Saturdays. Clicking a cell opens a menu under it for setting a required or preferred shift hope,
 * or clearing it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using FineShift.UI.ViewModels;
using System.Linq;
using System.Collections.Generic;

namespace FineShift.UI.Views
{
    public partial class PreDefinedShiftView : UserControl
    {
        /// <summary>
        /// Active holiday dates from the last LoadHolidays call, read only while headers are being
        /// built.
        /// </summary>
        private HashSet<System.DateTime> _holidayDates = new HashSet<System.DateTime>();

        public PreDefinedShiftView()
        {
            InitializeComponent();
            // DataContextが変わったときに、DataGridの列を動的に作成する
            this.DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing from the previous view model stops it from rebuilding this grid once
            // it is replaced, and avoids a duplicate handler if the same model is assigned again
            // later.
            if (e.OldValue is PreDefinedShiftViewModel oldVm)
            {
                oldVm.PropertyChanged -= OnViewModelPropertyChanged;
            }

            if (e.NewValue is PreDefinedShiftViewModel newVm)
            {
                // Holidays are loaded before BuildColumns because header coloring reads
                // _holidayDates.
                LoadHolidays();
                newVm.PropertyChanged += OnViewModelPropertyChanged;
                BuildColumns(newVm);
            }
        }

        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (sender is PreDefinedShiftViewModel vm)
            {
                if (args.PropertyName == nameof(PreDefinedShiftViewModel.CalendarRows))
                {
                    // 職員リスト更新（部署切替・月変更）でヘッダー列を再構築
                    LoadHolidays();
                    BuildColumns(vm);
                }
            }
        }

        private void LoadHolidays()
        {
            // Each call queries the database and replaces the whole set rather than merging into
            // it.
            _holidayDates = App.DbContext.Holidays
                .Where(h => h.IsActive)
                .Select(h => h.Date)
                .ToHashSet();
        }

        private void BuildColumns(PreDefinedShiftViewModel vm)
        {
            // Clearing first makes every rebuild start empty, so day columns never pile up across
            // month or department changes.
            PreShiftGrid.Columns.Clear();

            // Column 1: Staff Name
            PreShiftGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "職員名",
                Binding = new Binding("StaffName"),
                Width = 100,
                IsReadOnly = true
            });

            // Columns 2-32: Days
            for (int i = 0; i < vm.DayHeaders.Count; i++)
            {
                // A for-loop variable is shared by all iterations, so this copy gives each
                // column's click handler its own index. The same index is baked into the cell
                // binding paths.
                int dayIndex = i; // Capture for closure

                // ヘッダー文字列 "1\n月" を分割して複数行の見えやすさを改善
                string[] headerParts = vm.DayHeaders[i].Split('\n');

                // 休日なら色を付けるのはXAMLバインディングが複雑になるので、コードbehindでヘッダーを作る
                System.Windows.Media.SolidColorBrush headerBrush = System.Windows.Media.Brushes.Black;
                try 
                {
                    // A non-numeric first header line, or a day past the selected month's length,
                    // throws here and the catch leaves the header black. For example, a first line
                    // of 31 in a 30-day month ends in the catch.
                    int dayNum = int.Parse(headerParts[0]);
                    var date = new System.DateTime(vm.SelectedYear, vm.SelectedMonth, dayNum);
                    // A holiday match takes precedence and shares the Sunday red; the Saturday
                    // blue applies only when the date is not a holiday.
                    if (_holidayDates.Any(h => h.Date == date.Date) || date.DayOfWeek == System.DayOfWeek.Sunday)
                        headerBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(229, 57, 53)); // Red
                    else if (date.DayOfWeek == System.DayOfWeek.Saturday)
                        headerBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 136, 229)); // Blue
                }
                catch { /* 日付解析できない場合は黒固定 */ }

                var headerPanel = new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                // 上段：日付数字（大きく太く）
                headerPanel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = headerParts.Length > 0 ? headerParts[0] : vm.DayHeaders[i],
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = headerBrush
                });

                // 下段：曜日文字（[日]などを目立たせる）
                headerPanel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = headerParts.Length > 1 ? headerParts[1] : "",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontSize = 10,
                    Foreground = headerBrush
                });
                
                // Header takes the panel itself rather than a string, so the colored two-line
                // layout replaces plain text.
                var col = new DataGridTemplateColumn
                {
                    Header = headerPanel,
                    Width = 35 
                };

                var dt = new DataTemplate();
                var borderFactory = new FrameworkElementFactory(typeof(Border));
                borderFactory.SetValue(MarginProperty, new Thickness(1));
                borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
                // Each path indexes Days at this column's fixed position. Row items therefore need
                // at least as many Days entries as there are headers, or these bindings find no
                // value.
                borderFactory.SetBinding(Border.BorderBrushProperty, new Binding($"Days[{dayIndex}].CellBorder"));
                borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(2));
                borderFactory.SetValue(Border.CursorProperty, System.Windows.Input.Cursors.Hand);
                
                // Inner background & content
                var innerBgFactory = new FrameworkElementFactory(typeof(Border));
                innerBgFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
                innerBgFactory.SetBinding(Border.BackgroundProperty, new Binding($"Days[{dayIndex}].CellBackground"));
                
                var textFactory = new FrameworkElementFactory(typeof(TextBlock));
                textFactory.SetBinding(TextBlock.TextProperty, new Binding($"Days[{dayIndex}].DisplayText"));
                textFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
                textFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
                textFactory.SetValue(TextBlock.FontSizeProperty, 11.0);
                textFactory.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
                textFactory.SetBinding(TextBlock.ForegroundProperty, new Binding($"Days[{dayIndex}].CellForeground"));

                innerBgFactory.AppendChild(textFactory);
                borderFactory.AppendChild(innerBgFactory);

                // Adding the handler through the factory attaches it to every Border generated for
                // this column. The Border's DataContext is the row item, not the day entry.
                borderFactory.AddHandler(Border.MouseLeftButtonUpEvent, new System.Windows.Input.MouseButtonEventHandler((sender, e) =>
                {
                    if (sender is Border b && b.DataContext is PreShiftRowItem rowItem)
                    {
                        var clickedCell = rowItem.Days[dayIndex];
                        ShowHopePopup(b, rowItem, clickedCell, vm);
                    }
                }));

                dt.VisualTree = borderFactory;
                col.CellTemplate = dt;
                
                PreShiftGrid.Columns.Add(col);
            }
        }



        /// <summary>
        /// シフト希望選択ポップアップ（PlacementTarget方式）
        /// </summary>
        private void ShowHopePopup(UIElement targetElement, PreShiftRowItem row, PreShiftCellItem cell, PreDefinedShiftViewModel vm)
        {
            // A new menu is built on each click, so it reflects the view model's current shift
            // types and the row's current allowed IDs.
            var menu = new ContextMenu();

            foreach (var shiftType in vm.AvailableShiftTypes)
            {
                // この職員が担当可能な勤務シフトかどうかの判定
                if (shiftType.IsWorkingShift && row.AllowedWorkingShiftIds != null && !row.AllowedWorkingShiftIds.Contains(shiftType.Id))
                {
                    // A working shift missing from a non-null AllowedWorkingShiftIds is shown but
                    // disabled. A null list, or a non-working shift, skips this check and stays
                    // selectable.
                    var lockedItem = new MenuItem
                    {
                        Header = $"【{shiftType.Name}】（担当不可）",
                        IsEnabled = false
                    };
                    menu.Items.Add(lockedItem);
                    continue;
                }

                // Both the menu label and the value passed to SetHope use the abbreviation,
                // falling back to the name when it is null or empty.
                var abbr = !string.IsNullOrEmpty(shiftType.Abbreviation) ? shiftType.Abbreviation : shiftType.Name;
                var parentMenu = new MenuItem { Header = $"【{shiftType.Name}】" };

                var must = new MenuItem { Header = $"◎ 絶対（{abbr}）" };
                // Each lambda captures this iteration's shiftType and the clicked cell. isRequired
                // is the only difference between the two choices.
                must.Click += (s, e) => cell.SetHope(shiftType.Id, abbr ?? "", isRequired: true);

                var want = new MenuItem { Header = $"〇 できれば（{abbr}）" };
                want.Click += (s, e) => cell.SetHope(shiftType.Id, abbr ?? "", isRequired: false);

                parentMenu.Items.Add(must);
                parentMenu.Items.Add(want);
                menu.Items.Add(parentMenu);
            }

            menu.Items.Add(new Separator());
            var clearItem = new MenuItem { Header = "× 希望をクリア" };
            clearItem.Click += (s, e) => cell.Clear();
            menu.Items.Add(clearItem);

            // Anchoring the menu below the clicked Border and setting IsOpen shows it on a left
            // click, with no right-click needed.
            menu.PlacementTarget = targetElement;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }
}
