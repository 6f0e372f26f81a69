/*
 * One row of an id mapping whose file name is held in Filename, pairing an old project id and id
 * with their new values.
 */
namespace LorraTix.Inspection.Manager.Models.Workpack
{
    public class BuMapEntry
    {
        public const string Filename = "bu-map-eq.json";

        public long BuMapId { get; set; }
        public long OldProjectId { get; set; }
        public long NewProjectId { get; set; }
        public long OldId { get; set; }
        public long NewId { get; set; }
    }
}
