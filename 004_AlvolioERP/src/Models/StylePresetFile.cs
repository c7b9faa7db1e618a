/*
 * Contents of styles.json: the id of the current preset and the user's own presets.
 */
namespace Alvolio.ERP.Models;

public class StylePresetFile
{
    public string Current { get; set; } = "";
    public List<StylePreset> UserPresets { get; set; } = new();
}
