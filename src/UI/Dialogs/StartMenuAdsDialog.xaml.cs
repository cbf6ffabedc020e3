/*
 * Shows whether Start menu ads are blocked for the session user and lets the user switch between
 * blocking and allowing them. The constructor turns two resource texts into heading-plus-bullet
 * sections, creates a blocker for the session user, and reads its state once to fill the panel and
 * button. The action button asks the blocker for the current state again, then either restores or
 * blocks, and refreshes the display afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MelsaRa.AppBuster.LibEngine.Tweaks;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
namespace MelsaRa.AppBuster.WinApp.UI.Dialogs;

public partial class StartMenuAdsDialog : Window
{
    /// <summary>
    /// The dialog owns this blocker for its whole lifetime and disposes it when the window closes.
    /// </summary>
    private readonly StartMenuAdsBlocker _Blocker;

    public StartMenuAdsDialog()
    {
        InitializeComponent();

        BuildBulletSection(Properties.Resources.StartMenuAds_CanDo, CanDoHeading, CanDoList);
        BuildBulletSection(Properties.Resources.StartMenuAds_CannotDo, CannotDoHeading, CannotDoList);

        _Blocker = StartMenuAdsBlocker.ForSessionUser();

        Closed += (_, _) => _Blocker.Dispose();
        // The note only appears when the session user differs from the user running this process.
        if (_Blocker.IsDifferentFromProcessUser)
        {
            OtherUserText.Text = string.Format(Properties.Resources.StartMenuAds_OtherUser, _Blocker.UserName);
            OtherUserText.Visibility = Visibility.Visible;
        }

        UpdateState();
        this.CenterWindow();
    }

    /* First line is the heading, the following lines are bullet items ("•") */
    private static void BuildBulletSection(
        string        text, 
        System.Windows.Controls.TextBlock    heading, 
        System.Windows.Controls.ItemsControl list)
    {
        // Carriage returns are removed first so CRLF and LF texts split the same way, e.g.
        // "Head\r\n• a\r\n  more" gives heading "Head" and one item "a more".
        string[] lines = text.Replace("\r", string.Empty).Split('\n');

        TextBlockHelper.SetFormattedText(heading, lines.Length > 0 ? lines[0] : string.Empty);

        List<string> items = new List<string>();
        foreach (string line in lines.Skip(1))
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0) continue;

            // A line starting with "•" opens a new item; any other line extends the previous item
            // after a space, or becomes the first item if none exists yet.
            if (trimmed.StartsWith("•"))
            {
                items.Add(trimmed.TrimStart('•').Trim());
            }
            else if (items.Count > 0)
            {
                // continuation of the previous item
                items[^1] = items[^1] + " " + trimmed;
            }
            else
            {
                items.Add(trimmed);
            }
        }

        list.ItemsSource = items;
    }

    private void UpdateState()
    {
        StartMenuAdsState state = _Blocker.GetState();

        StatePanel.Text = state switch
        {
            StartMenuAdsState.Blocked          => Properties.Resources.StartMenuAds_State_Blocked,
            StartMenuAdsState.PartiallyBlocked => Properties.Resources.StartMenuAds_State_PartiallyBlocked,
            _                                  => Properties.Resources.StartMenuAds_State_NotBlocked,
        };
        // Only a partial block is shown as a warning.
        StatePanel.Status = (state == StartMenuAdsState.PartiallyBlocked) ? InfoPanelStatus.Warning : InfoPanelStatus.Info;

        // The button always offers the opposite of the current state.
        ActionButton.Content = (state == StartMenuAdsState.Blocked) ? Properties.Resources.StartMenuAds_Allow : Properties.Resources.StartMenuAds_Block;
    }

    private void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The state is read again here, not taken from the button label, so the action matches
            // the blocker's current settings.
            if (_Blocker.GetState() == StartMenuAdsState.Blocked)
            {
                _Blocker.Restore();
            }
            else
            {
                _Blocker.Block();
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Error("Changing the Start menu ads settings failed: {0}", ex.ToString());
            MessageBoxEx.Show(
                string.Format(Properties.Resources.StartMenuAds_Error, ex.Message),
                SharedGlobals.ProductNameLong,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        // The refresh runs after both success and failure, so the panel reflects whatever state
        // the blocker reports now.
        UpdateState();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
