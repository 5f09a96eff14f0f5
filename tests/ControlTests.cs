/*
 * Exercises the custom Lake controls through their protected key and wheel handlers, reached by
 * reflection so no focus or real input is needed. The checks cover number bounds and change
 * events, list selection clamping, choice filtering by typed text, mode-card toggling, scroll
 * ranges and the button shimmer's timing and lifetime. Several tests count events to show that
 * only real changes raise them.
 */
using System.Reflection;

namespace RF4FishOverlay.Tests;

public class ControlTests
{
    /// <summary>
    /// Invokes the protected Control.OnKeyDown on the instance, so the control's own override
    /// handles the key.
    /// </summary>
    static void Press(Control control, Keys key) =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [new KeyEventArgs(key)]);

    [Fact]
    public void NumberStepsWithinItsBoundsAndReportsOnlyChanges()
    {
        using var number = new LakeNumber { Maximum = 10, Increment = 4 };
        var changes = 0;
        number.ValueChanged += (_, _) => changes++;
        Press(number, Keys.Up);
        Press(number, Keys.Right);
        Press(number, Keys.Up);
        Press(number, Keys.Up);
        // Trace with Increment 4 and Maximum 10: 0→4, then Right also steps up to 8, then 10
        // clamped, then the last Up leaves 10 and raises nothing, giving three changes.
        Assert.Equal((10m, 3), (number.Value, changes));
        // Lowering Maximum to 6 pulls Value from 10 to 6 and counts as a change (4). Left gives 2
        // (5), Down gives 0 (6), and the second Down stays at 0 with no event.
        number.Maximum = 6;
        Press(number, Keys.Left);
        Press(number, Keys.Down);
        Press(number, Keys.Down);
        Assert.Equal((0m, 6), (number.Value, changes));
        // A Minimum above Maximum lifts Maximum and Value to it; below, a Maximum under Minimum
        // pulls both down likewise.
        number.Minimum = 20;
        Assert.Equal((20m, 20m), (number.Value, number.Maximum));
        number.Maximum = 5;
        Assert.Equal((5m, 5m), (number.Value, number.Minimum));
    }

    [Fact]
    public void ListSelectionStaysOnAnItem()
    {
        using var list = new LakeList();
        list.Items.AddRange(["Лещ", "Окунь", "Щука"]);
        var changes = 0;
        list.SelectedIndexChanged += (_, _) => changes++;
        // End selects the last item (one change), and Down on the last item stays put without an
        // event.
        Press(list, Keys.End);
        Press(list, Keys.Down);
        Assert.Equal(("Щука", 1), (list.SelectedItem, changes));
        Press(list, Keys.Home);
        Assert.Equal((0, 2), (list.SelectedIndex, changes));
        // Across selecting index 2 and the refresh after removing that item, the index ends
        // clamped to 1 and the count rises by exactly one.
        list.SelectedIndex = 2;
        list.Items.RemoveAt(2);
        list.RefreshItems();
        Assert.Equal((1, 3), (list.SelectedIndex, changes));
        list.Items.Clear();
        // On an empty list, an out-of-range index leaves SelectedItem null.
        list.SelectedIndex = 5;
        Assert.Null(list.SelectedItem);
    }

    [Fact]
    public void ChoiceShowsItsSelectionAndFiltersItsListByTheTypedText()
    {
        using var form = new Form();
        var choice = new LakeChoice { Editable = true };
        choice.Items.AddRange(["Щука обыкновенная", "Окунь", "Щиповка"]);
        form.Controls.Add(choice);
        // The choice sits on a shown form because the popup opened below is a separate form tied
        // to it.
        form.Show();
        choice.SelectedIndex = 1;
        Assert.Equal("Окунь", choice.Text);
        // Clearing the selection with -1 keeps the last shown text.
        choice.SelectedIndex = -1;
        Assert.Equal("Окунь", choice.Text);

        // Opens the popup through the private Open method and returns the LakeList inside the
        // private popup form.
        LakeList Popup()
        {
            typeof(LakeChoice).GetMethod("Open", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(choice, []);
            var popup = (Form)typeof(LakeChoice).GetField("popup", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(choice)!;
            return popup.Controls.OfType<LakeList>().Single();
        }
        // Closes the popup after copying its items, so the next call opens a freshly filtered one.
        IEnumerable<object> Offered()
        {
            var list = Popup();
            var items = list.Items.ToArray();
            list.FindForm()!.Close();
            return items;
        }
        // "щ" matches both names starting with Щ regardless of case. "Сом" matches nothing, and
        // then all three items are offered.
        choice.Text = "щ";
        Assert.Equal(["Щука обыкновенная", "Щиповка"], Offered());
        choice.Text = "Сом";
        Assert.Equal(3, Offered().Count());

        choice.SelectedIndex = 1;
        choice.Text = "ок";
        // Of the items, only "Окунь" contains "ок", and Enter in the popup puts its full name back
        // as the text.
        Press(Popup(), Keys.Enter);
        Assert.Equal("Окунь", choice.Text);
    }

    [Fact]
    public void ModeCardsPickOneOfTwoByKey()
    {
        // With two mode cards, Right moves to 1, Space flips back to 0, and Left at 0 stays at 0.
        using var choice = new LakeChoice { ModeCards = true };
        choice.Items.AddRange(["Донная ловля", "Спиннинг"]);
        Press(choice, Keys.Right);
        Assert.Equal(1, choice.SelectedIndex);
        Press(choice, Keys.Space);
        Assert.Equal(0, choice.SelectedIndex);
        Press(choice, Keys.Left);
        Assert.Equal(0, choice.SelectedIndex);
    }

    [Fact]
    public void ScrollBarKeepsItsValueInRange()
    {
        // A negative Maximum acts as 0, so setting 10 lands on 0 from 0 and raises no Scrolled
        // event.
        using var bar = new LakeScrollBar { Maximum = -5 };
        List<int> scrolled = [];
        bar.Scrolled += scrolled.Add;
        bar.Value = 10;
        Assert.Equal(0, bar.Value);
        bar.Maximum = 100;
        // 150 clamps to 100 and raising Maximum reports nothing. Lowering Maximum to 40 clamps and
        // reports 40, hence [100, 40].
        bar.Value = 150;
        bar.Maximum = 40;
        Assert.Equal([100, 40], scrolled);
    }

    [Fact]
    public void ScrollPanelScrollsAsFarAsItsContentReaches()
    {
        // The label's bottom at 900 in a 300-high panel gives a maximum scroll of 600. A -120
        // wheel notch sent to the child label scrolls the panel 64 and marks the event handled.
        using var panel = new LakeScrollPanel { Size = new(200, 300) };
        var label = new Label { Bounds = new(0, 800, 100, 100) };
        panel.Content.Controls.Add(label);
        var notch = new HandledMouseEventArgs(MouseButtons.None, 0, 0, 0, -120);
        typeof(Control).GetMethod("OnMouseWheel", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(label, [notch]);
        Assert.Equal((64, true), (panel.ScrollValue, notch.Handled));
        panel.ScrollBy(10_000);
        Assert.Equal((600, -600), (panel.ScrollValue, panel.Content.Top));
        panel.ScrollValue = -1;
        Assert.Equal(0, panel.ScrollValue);
    }

    [Fact]
    public void ButtonShimmerSweepsThenRestsAndAnimatesOnlyWhileShown()
    {
        // A sweep goes 0→0.5→1 over the first 1200 ms, stays past 1 while resting (3000 ms), and
        // 4200 ms is back at 0.
        Assert.Equal([0f, .5f, 1f, 0f], new long[] { 0, 600, 1200, 4200 }.Select(LakeButton.ShimmerPosition));
        Assert.True(LakeButton.ShimmerPosition(3000) > 1);

        using var form = new Form();
        var button = UiTheme.Button("Начать", true);
        button.Shimmer = true;
        // Shimmer alone starts nothing: the animation runs only once the button is shown, and
        // disabling it stops the animation.
        Assert.False(button.AnimationRunning);
        form.Controls.Add(button);
        form.Show();
        Assert.True(button.AnimationRunning);
        button.Enabled = false;
        Assert.False(button.AnimationRunning);
    }
}
