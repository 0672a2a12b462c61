/*
 * Plugin kinds; the sole value is EmailSender, which is therefore zero.
 */
namespace TorreTix.Core.Enums;

public enum PluginType
{
    EmailSender
}
