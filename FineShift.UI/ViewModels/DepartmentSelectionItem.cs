namespace FineShift.UI.ViewModels
{
    // Department entry for the allowed-department picker
    public class DepartmentSelectionItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
