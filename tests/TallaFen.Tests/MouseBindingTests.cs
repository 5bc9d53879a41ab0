/*
 * Tests MouseBinding equality, which compares the button, the modifiers and the double-click flag,
 * and its Describe text, which is built in the language currently set on Loc.I.
 */
using TallaFen.Core;
using TallaFen.Models;
using Xunit;

namespace TallaFen.Tests;

public class MouseBindingTests
{
    [Fact]
    public void SameAs_compares_button_modifiers_and_double()
    {
        var binding = new MouseBinding { Button = "X1", Ctrl = true };
        Assert.True(binding.SameAs(new MouseBinding { Button = "X1", Ctrl = true }));
        Assert.False(binding.SameAs(new MouseBinding { Button = "X2", Ctrl = true }));
        // One extra modifier is enough to make two bindings differ.
        Assert.False(binding.SameAs(new MouseBinding { Button = "X1", Ctrl = true, Alt = true }));
        Assert.False(binding.SameAs(new MouseBinding { Button = "X1", Ctrl = true, Double = true }));
    }

    [Fact]
    public void Describe_names_modifiers_button_and_double_click_in_the_current_language()
    {
        var binding = new MouseBinding { Button = "Middle", Ctrl = true, Shift = true, Double = true };
        try
        {
            Loc.I.Init("en");
            // Modifiers come first, joined by " + ", then the button's display name, then the
            // double-click suffix after a comma.
            Assert.Equal("Ctrl + Shift + Middle (wheel), double-click", binding.Describe());
            Loc.I.Init("ru");
            Assert.Equal("Боковая «Назад»", new MouseBinding { Button = "X1" }.Describe());
        }
        finally
        {
            Loc.I.Init("en");
        }
    }
}
