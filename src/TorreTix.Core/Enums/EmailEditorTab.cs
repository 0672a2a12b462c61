/*
 * Four email editor tabs, declared in the order Setup, Body, Preview, Send.
 */
namespace TorreTix.Core.Enums;

public enum EmailEditorTab
{
    Setup,
    Body,
    Preview,
    Send
}
