/*
 * Presents an editor element to UI Automation as an editable text control. It routes the Value
 * pattern to three delegates that the owner supplies: one reads the text, one writes it, and one
 * reports read-only state. GetPattern hands back the peer itself, and each delegate is called on
 * every access, never cached.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using TorreTix.Editor;

namespace TorreTix.Editor.Accessibility;

/// <summary>
/// UI Automation peer for the editor surface. Exposes the editor as an Edit
/// control type and bridges text get/set through IValueProvider so screen
/// readers (Narrator, NVDA UIA) can read edited content.
/// </summary>
public sealed class EditorAutomationPeer : FrameworkElementAutomationPeer, IValueProvider
{
    private readonly Func<string> _getText;
    private readonly Action<string> _setText;
    private readonly Func<bool> _isReadOnly;

    public EditorAutomationPeer(
        FrameworkElement owner,
        Func<string> getText,
        Action<string> setText,
        Func<bool>? isReadOnly = null)
        : base(owner)
    {
        // Null delegates are replaced with defaults, so the peer reads an empty string, ignores
        // writes and reports itself writable instead of throwing later.
        _getText = getText ?? (() => string.Empty);
        _setText = setText ?? (_ => { });
        _isReadOnly = isReadOnly ?? (() => false);
    }

    protected override AutomationControlType GetAutomationControlTypeCore()
        => AutomationControlType.Edit;

    protected override string GetClassNameCore()
        => "EditorHost";

    /// <summary>
    /// Returning true from both puts the peer in the content and control views of the automation
    /// tree.
    /// </summary>
    protected override bool IsContentElementCore()
        => true;

    protected override bool IsControlElementCore()
        => true;

    protected override string GetLocalizedControlTypeCore()
        => "edit";

    public override object? GetPattern(PatternInterface patternInterface)
    {
        if (patternInterface == PatternInterface.Value)
        {
            // The peer implements IValueProvider itself, so it serves as the pattern object.
            return this;
        }
        return base.GetPattern(patternInterface);
    }

    public bool IsReadOnly => _isReadOnly();

    public string Value
    {
        get
        {
            try
            {
                return _getText() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }

    public void SetValue(string value)
    {
        if (IsReadOnly)
        {
            throw new ElementNotEnabledException();
        }
        try
        {
            // Null input is passed on as an empty string; any failure from the setter other than
            // ElementNotEnabledException is dropped.
            _setText(value ?? string.Empty);
        }
        catch (ElementNotEnabledException)
        {
            throw;
        }
        catch
        {
            // Swallow; UIA consumers expect best-effort.
        }
    }
}
