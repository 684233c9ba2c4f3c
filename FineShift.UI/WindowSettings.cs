/*
 * Persists window bounds, maximized state and the selected department to a small JSON file under
 * the user's application data folder. Load reads the file with one regex per key instead of a JSON
 * parser, keeping the WindowSettingsData default for any key that is absent or does not parse.
 * Both save paths load first, change their fields and rewrite the whole file through
 * WriteSettings, so saving the department keeps the stored bounds.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;

namespace FineShift.UI
{
    /// <summary>
    /// Load returns these defaults when the file or a key is missing; a NaN Top or Left means no
    /// saved position, which MainWindow checks before placing the window.
    /// </summary>
    public class WindowSettingsData
    {
        public double Width { get; set; } = 1440.0;
        public double Height { get; set; } = 900.0;
        public double Top { get; set; } = double.NaN;
        public double Left { get; set; } = double.NaN;
        public bool IsMaximized { get; set; } = false;
        public int? SelectedDepartmentId { get; set; } = null;
    }

    public static class WindowSettings
    {
        private static readonly string SettingsFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FineShift",
            "window_settings.json");

        public static WindowSettingsData Load()
        {
            var data = new WindowSettingsData();
            try
            {
                if (File.Exists(SettingsFilePath))
                {
                    var json = File.ReadAllText(SettingsFilePath);
                    
                    // 軽量なJSONパース
                    var widthMatch = Regex.Match(json, @"""Width""\s*:\s*([\d\.\-]+)");
                    if (widthMatch.Success && double.TryParse(widthMatch.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out double w))
                    {
                        // A stored width below 1000 is raised to 1000, e.g. 800 loads as 1000;
                        // height likewise has a floor of 700.
                        data.Width = Math.Max(1000, w);
                    }

                    var heightMatch = Regex.Match(json, @"""Height""\s*:\s*([\d\.\-]+)");
                    if (heightMatch.Success && double.TryParse(heightMatch.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out double h))
                    {
                        data.Height = Math.Max(700, h);
                    }

                    // WriteSettings prints an unset position as NaN, which this digit pattern
                    // cannot match, so Top and Left keep their NaN defaults.
                    var topMatch = Regex.Match(json, @"""Top""\s*:\s*([\d\.\-]+)");
                    if (topMatch.Success && double.TryParse(topMatch.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out double t))
                    {
                        data.Top = t;
                    }

                    var leftMatch = Regex.Match(json, @"""Left""\s*:\s*([\d\.\-]+)");
                    if (leftMatch.Success && double.TryParse(leftMatch.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out double l))
                    {
                        data.Left = l;
                    }

                    var isMaximizedMatch = Regex.Match(json, @"""IsMaximized""\s*:\s*(true|false)", RegexOptions.IgnoreCase);
                    if (isMaximizedMatch.Success)
                    {
                        data.IsMaximized = bool.Parse(isMaximizedMatch.Groups[1].Value);
                    }

                    // A written null does not match the digit pattern, so the id stays null.
                    var deptMatch = Regex.Match(json, @"""SelectedDepartmentId""\s*:\s*(\d+)");
                    if (deptMatch.Success && int.TryParse(deptMatch.Groups[1].Value, out int deptId))
                    {
                        data.SelectedDepartmentId = deptId;
                    }
                }
            }
            catch { }
            // An error part way through is swallowed, leaving the keys already read and defaults
            // for the rest.
            return data;
        }

        public static void Save(Window window)
        {
            try
            {
                var settings = Load(); // 存在しない場合は空のデフォルトが返る
                
                // ウィンドウの最大化状態の場合、RestoreBounds（元のサイズ）を保存
                if (window.WindowState == WindowState.Maximized)
                {
                    settings.IsMaximized = true;
                    // While the window is maximized, RestoreBounds holds its normal-state
                    // rectangle; the window's own Width and Height are used only when that
                    // rectangle reports no positive size.
                    settings.Width = window.RestoreBounds.Width > 0 ? window.RestoreBounds.Width : window.Width;
                    settings.Height = window.RestoreBounds.Height > 0 ? window.RestoreBounds.Height : window.Height;
                    settings.Top = window.RestoreBounds.Top;
                    settings.Left = window.RestoreBounds.Left;
                }
                else
                {
                    settings.IsMaximized = false;
                    settings.Width = window.Width;
                    settings.Height = window.Height;
                    // A minimized window reports a placeholder far off-screen, so its normal
                    // position is taken from RestoreBounds.
                    bool minimized = window.WindowState == WindowState.Minimized;
                    settings.Top = minimized ? window.RestoreBounds.Top : window.Top;
                    settings.Left = minimized ? window.RestoreBounds.Left : window.Left;
                }

                // The id comes from AppState so this full rewrite keeps the current selection.
                settings.SelectedDepartmentId = AppState.Instance.SelectedDepartmentId;
                
                WriteSettings(settings);
            }
            catch { }
        }

        public static void SaveSelectedDepartmentId(int? departmentId)
        {
            try
            {
                // Loading first keeps the stored bounds, because only the department field changes
                // before the rewrite.
                var settings = Load();
                settings.SelectedDepartmentId = departmentId;
                WriteSettings(settings);
            }
            catch { }
        }

        private static void WriteSettings(WindowSettingsData data)
        {
            var directory = Path.GetDirectoryName(SettingsFilePath);
            // The FineShift folder under application data may not exist on the first save, so it
            // is created before writing.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory!);
            }

            // A missing id is written as the JSON literal null.
            string deptIdStr = data.SelectedDepartmentId.HasValue ? data.SelectedDepartmentId.Value.ToString() : "null";

            // Numbers use the invariant culture so the decimal separator is a dot, which matches
            // Load's pattern and its invariant parse; bool.ToString gives True or False, lowered
            // here to JSON true or false.
            var json = $@"{{
  ""Width"": {data.Width.ToString(CultureInfo.InvariantCulture)},
  ""Height"": {data.Height.ToString(CultureInfo.InvariantCulture)},
  ""Top"": {data.Top.ToString(CultureInfo.InvariantCulture)},
  ""Left"": {data.Left.ToString(CultureInfo.InvariantCulture)},
  ""IsMaximized"": {data.IsMaximized.ToString().ToLower()},
  ""SelectedDepartmentId"": {deptIdStr}
}}";
            File.WriteAllText(SettingsFilePath, json);
        }
    }
}
