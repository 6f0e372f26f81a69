/*
 * Groups an equipment record's area classification values as DataField entries. Each one is
 * created up front, so callers can set Value or Comment without null checks.
 */
using System.Text.Json.Serialization;

namespace LorraTix.Inspection.Manager.Models.Workpack.Data
{
    public class AreaClassification
    {
        public DataField Zone { get; set; } = new DataField();
        public DataField Epl { get; set; } = new DataField();
        public DataField Group { get; set; } = new DataField();
        public DataField Tmax { get; set; } = new DataField();
        public DataField AmbTmin { get; set; } = new DataField();
        public DataField AmbTmax { get; set; } = new DataField();
        public DataField Ip { get; set; } = new DataField();
    }
}
