/*
 * A payload that carries equipment values by key, sign-off role labels by key, and associated
 * devices. EquipmentData pairs a label with new_value and org, and SignOffData holds its label
 * under the key label. Both are structs, so a dictionary lookup returns a copy, and editing that
 * copy leaves the stored entry unchanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorraTix.Inspection.Manager.Models.Workpack
{
    public class Transport
    {
        [JsonPropertyName("equipment_data")]
        public Dictionary<string, EquipmentData> Data { get; set; } = new();
        public Dictionary<string, SignOffData> SignOff { get; set; } = new();
        public List<AssociatedDevice> AssociatedDevices { get; set; } = new();
    }

    public struct EquipmentData
    {
        public string Label { get; set; }

        [JsonPropertyName("new_value")]
        public string? Value { get; set; }

        [JsonPropertyName("org")]
        public string? DefaultValue { get; set; }
    }

    public struct SignOffData
    {
        [JsonPropertyName("label")]
        public string CustomRoleLabel { get; set; }
    }
}
