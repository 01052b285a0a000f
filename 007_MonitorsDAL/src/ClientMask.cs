/*
 * Defines one mask with both a FilePattern and a RegexPattern, notes, and optional source type,
 * mask type and record status IDs.
 */
namespace Monitors.DAL
{
    public class ClientMask
    {
        public int ClientMaskID { get; set; }
        public string MaskName { get; set; }
        public string FilePattern { get; set; }
        public string RegexPattern { get; set; }
        public string Notes { get; set; }
        public int? SourceTypeID { get; set; }
        public int? MaskTypeID { get; set; }
        public int? RecordStatus { get; set; }
    }
}
