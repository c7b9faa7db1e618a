/*
 * Picks the WPF data template for each print form item in a list by matching the item's ItemKind
 * string to one of the template properties the caller assigns.
 */
using System.Windows;
using System.Windows.Controls;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.Infrastructure;

public class PrintFormItemTemplateSelector : DataTemplateSelector
{
    public DataTemplate? LineTemplate { get; set; }
    public DataTemplate? BoxTemplate { get; set; }
    public DataTemplate? TextTemplate { get; set; }
    public DataTemplate? BindTemplate { get; set; }
    public DataTemplate? ImageTemplate { get; set; }
    public DataTemplate? SystemTemplate { get; set; }
    public DataTemplate? SkipTemplate { get; set; }

    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        var pfItem = item as PrintFormItem;
        // Items that are not a PrintFormItem get null, which leaves WPF to use its default
        // presentation.
        if (pfItem == null) return null;
        // Unknown kinds fall back to TextTemplate, and a template property left unset yields null.
        return pfItem.ItemKind switch
        {
            "line" => LineTemplate,
            "box" => BoxTemplate,
            "text" => TextTemplate,
            "bind" => BindTemplate,
            "image_file" => ImageTemplate,
            "image_system" => SystemTemplate,
            "skip" => SkipTemplate,
            _ => TextTemplate
        };
    }
}
