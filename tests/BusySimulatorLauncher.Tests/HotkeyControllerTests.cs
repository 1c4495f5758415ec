/*
 * Tests HotkeyController in two ways: TryParseHotkey as a plain string parser, and live
 * registration on the X display. There a second controller competes for the same key grabs as
 * another client, and xdotool sends real key presses.
 */
namespace BusySimulatorLauncher.Tests;

public class HotkeyControllerTests
{
    /// <summary>
    /// Modifier words, including ctrl and option, or their flags together. The key is the last
    /// one-character part, upper-cased, so ctrl+a+b drops the a and alt+f1+k skips f1.
    /// </summary>
    [Theory]
    [InlineData("control + alt + b", NativeMethods.MOD_CONTROL | NativeMethods.MOD_ALT, 'B')]
    [InlineData("ctrl+shift+option+7", NativeMethods.MOD_CONTROL | NativeMethods.MOD_SHIFT | NativeMethods.MOD_ALT, '7')]
    [InlineData("ctrl+a+b", NativeMethods.MOD_CONTROL, 'B')]
    [InlineData("alt+f1+k", NativeMethods.MOD_ALT, 'K')]
    public void TryParseHotkey_ors_the_modifiers_and_keeps_the_last_single_character_key(string hotkey, uint modifiers, char key)
    {
        Assert.True(HotkeyController.TryParseHotkey(hotkey, out var parsedModifiers, out var parsedKey));
        Assert.Equal(modifiers, parsedModifiers);
        Assert.Equal(key, parsedKey);
    }

    /// <summary>
    /// A named key such as space is not a single character, so control+space has no key and fails
    /// like a bare modifier list.
    /// </summary>
    [Theory]
    [InlineData("control+alt")]
    [InlineData("control+space")]
    [InlineData("")]
    public void TryParseHotkey_rejects_a_shortcut_without_a_key(string hotkey)
    {
        Assert.False(HotkeyController.TryParseHotkey(hotkey, out _, out _));
    }

    [Fact]
    public void A_pressed_shortcut_reaches_the_action_with_its_id()
    {
        var pressed = new List<int>();
        using var controller = new HotkeyController(pressed.Add);
        controller.Register(new[] { "control+alt+b" });

        TestSupport.PressKeys("ctrl+alt+b");

        // The hotkey arrives as a window message, so the UI thread is pumped before the action
        // runs; id 1 is the first list position.
        TestSupport.Until(() => pressed.Count > 0);
        Assert.Equal(new[] { 1 }, pressed);
    }

    [Fact]
    public void Registration_follows_the_list_positions_and_the_grabs_of_other_clients()
    {
        using var controller = new HotkeyController(_ => { });
        using var otherClient = new HotkeyController(_ => { });

        controller.Register(new[] { "control+alt+b", "not a shortcut", "control+alt+n" });
        // Ids are one-based list positions, and the unparseable entry leaves id 2 unregistered
        // without shifting id 3.
        Assert.Equal(new[] { true, false, true }, new[] { 1, 2, 3 }.Select(controller.IsRegistered));

        Assert.False(controller.TryUpdate("control+alt"));
        Assert.True(controller.IsRegistered(1) && controller.IsRegistered(3));

        otherClient.Register(new[] { "control+alt+b" });
        Assert.False(otherClient.IsRegistered(1));

        // A valid update replaces the whole set with one shortcut at id 1. Id 3 is dropped, and
        // control+alt+b is freed for the other client.
        Assert.True(controller.TryUpdate("control+shift+j"));
        Assert.True(controller.IsRegistered(1));
        Assert.False(controller.IsRegistered(3));
        Assert.False(otherClient.TryUpdate("control+shift+j"));
        Assert.True(otherClient.TryUpdate("control+alt+b"));
    }
}
