/*
 * Content modes a side panel can show. An unset SidePanelMode value reads as Thesaurus, the zero
 * member.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Services;
using TorreTix.Data;

namespace TorreTix.UI.ViewModels;

public enum SidePanelMode
{
    Thesaurus, AiResult,
    Outline, SpintaxPreview, Publish,
    Scrape, Templates, Email, Chat, Annotations,
    Backlinks
}
