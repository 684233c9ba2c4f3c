/*
 * Holds a shift type's ids and names for one checkbox row; only the two flags below notify
 * bindings of changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace FineShift.UI.ViewModels
{
    // Wrapper for Checkbox binding
    public partial class ShiftTypeCheckItem : ObservableObject
    {
        public int ShiftTypeId { get; set; }
        public int Id { get; set; }
        public string ShiftTypeName { get; set; } = string.Empty;

        /// <summary>
        /// Generated IsAllowed and IsSelected properties raise PropertyChanged.
        /// </summary>
        [ObservableProperty] private bool _isAllowed;
        [ObservableProperty] private bool _isSelected;
        public string Name { get; set; } = string.Empty;
    }
}
