/*
 * Places one field in a layout, giving its caption, visibility, type, font and position.
 */
namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThLayouts
    {
        public int Id { get; set; }
        public int LayoutId { get; set; }
        public string FieldName { get; set; }
        public string FieldCaption { get; set; }
        public bool? FieldVisible { get; set; }
        public byte? FieldType { get; set; }
        public byte? FieldFontSize { get; set; }
        /// <summary>
        /// Top, left, width and height are nullable ints; this class checks neither their unit nor
        /// their range.
        /// </summary>
        public int? FieldTop { get; set; }
        public int? FieldLeft { get; set; }
        public int? FieldWidth { get; set; }
        public int? FieldHeight { get; set; }
        public short? FieldTabIndex { get; set; }
        public string FieldFontName { get; set; }
    }
}
