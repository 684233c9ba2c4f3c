/*
 * Holds one row stating whether a role is allowed a shift type. It turns the comma-separated
 * ApplyDays codes into short Japanese day labels for display.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FineShift.UI.ViewModels;

public class StaffShiftConstraintItemViewModel : ObservableObject
{
    public int Id { get; set; }
    public string TargetRole { get; set; } = string.Empty;
    public int ShiftTypeId { get; set; }
    public string ShiftTypeName { get; set; } = string.Empty;
    public bool IsAllowed { get; set; }

    public string ApplyDays { get; set; } = string.Empty;
    public string ApplyDaysDisplay
    {
        get
        {
            // Null, empty or whitespace-only ApplyDays shows a fixed "none" label instead of being
            // split.
            if (string.IsNullOrWhiteSpace(ApplyDays)) return "なし";
            // Each code is trimmed before matching, and unknown codes pass through unchanged. For
            // example, "Mon, BeforeSat, X" becomes "月,土前,X", joined with bare commas.
            var parts = ApplyDays.Split(',').Select(p => p.Trim()).Select(p => p switch
            {
                "Mon" => "月",
                "Tue" => "火",
                "Wed" => "水",
                "Thu" => "木",
                "Fri" => "金",
                "Sat" => "土",
                "Sun" => "日",
                "Holiday" => "祝",
                "BeforeMon" => "月前",
                "BeforeTue" => "火前",
                "BeforeWed" => "水前",
                "BeforeThu" => "木前",
                "BeforeFri" => "金前",
                "BeforeSat" => "土前",
                "BeforeSun" => "日前",
                "BeforeHoliday" => "祝前",
                _ => p
            });
            return string.Join(",", parts);
        }
    }

    public DayOfWeek? DayOfWeek { get; set; }
    public bool IsBeforeHoliday { get; set; }
}
