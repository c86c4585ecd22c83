/*
 * Handles the main window's device and call work: confirming identity before a card is filled in,
 * listing cameras and microphones for pickers, ending an outgoing call, switching call captions on
 * and off, and offering a chat backup restore. Card confirmation tries Windows Hello when the
 * setting asks for it and otherwise uses ConfirmItsYouAsync. The device pickers always keep the
 * saved choice, even if that device isn't found. Listening state lives in shared fields and
 * belongs to one window at a time.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Windows.Devices.Enumeration;
using Windows.Security.Credentials.UI;

namespace AlnoLio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true only on a Verified Hello result; if Hello is unavailable or throws, the error
    /// is logged and ConfirmItsYouAsync decides instead.
    /// </summary>
    private async Task<bool> ConfirmForCardAsync()
    {
        if (S.CardCheck == "hello")
        {
            try
            {
                if (await UserConsentVerifier.CheckAvailabilityAsync() == UserConsentVerifierAvailability.Available)
                {
                    // Runs LiftHelloPrompt every 200 ms while the verification request is pending,
                    // with tries shared across ticks; the timer stops as soon as the request
                    // returns.
                    var lift = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                    int tries = 0;
                    lift.Tick += (_, _) => LiftHelloPrompt(lift, ref tries);
                    lift.Start();
                    var result = await UserConsentVerifier.RequestVerificationAsync("Bothy: confirm it's you to fill in your card");
                    lift.Stop();
                    return result == UserConsentVerificationResult.Verified;
                }
            }
            catch (Exception ex)
            {
                LogError("Windows Hello: " + ex.Message);
            }
        }
        return await ConfirmItsYouAsync(this);
    }

    /// <summary>
    /// Duplicate and blank names are dropped. If enumeration fails, the list stays empty, but the
    /// saved camera is still added so it remains selected.
    /// </summary>
    private static async Task FillCamerasAsync(ComboBox box)
    {
        var names = new List<string>();
        try
        {
            foreach (var device in await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture))
            {
                if (!string.IsNullOrWhiteSpace(device.Name) && !names.Contains(device.Name))
                    names.Add(device.Name);
            }
        }
        catch { }
        if (S.Camera != "" && !names.Contains(S.Camera))
            names.Add(S.Camera);
        foreach (var name in names)
            box.Items.Add(new ComboBoxItem { Content = name, Tag = name, IsSelected = name == S.Camera });
    }

    private static async Task FillMicsAsync(ComboBox box)
    {
        var names = new List<string>();
        try
        {
            foreach (var device in await DeviceInformation.FindAllAsync(DeviceClass.AudioCapture))
            {
                // Unlike the camera list, disabled microphones are skipped.
                if (device.IsEnabled && !string.IsNullOrWhiteSpace(device.Name) && !names.Contains(device.Name))
                    names.Add(device.Name);
            }
        }
        catch { }
        if (S.Microphone != "" && !names.Contains(S.Microphone))
            names.Add(S.Microphone);
        foreach (var name in names)
            box.Items.Add(new ComboBoxItem { Content = name, Tag = name, IsSelected = name == S.Microphone });
    }

    private async Task HangUpAsync()
    {
        // The call is taken and the field cleared before any await, so a second HangUpAsync during
        // the await reaches the null check and returns.
        var call = _outgoing;
        _outgoing = null;
        _callTimer?.Stop();
        if (call == null) return;
        try
        {
            // A failed end request is ignored so the tab is still cleaned up.
            await CallsCall("/end", new { id = call.Id }, false);
        }
        catch { }
        if (TabAlive(call.Tab))
        {
            ClearBar(call.Tab, "call");
            try
            {
                call.Tab.View.CoreWebView2?.Navigate(HomeUrl());
            }
            catch { }
        }
    }

    private async void ListenBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_listener != null)
        {
            // A click from the same window stops listening; a click from another window is refused
            // while a listener is active.
            if (_listenWindow != this)
            {
                AiStatus.Text = "Already listening to a call in another browser window.";
                return;
            }
            await StopListeningAsync();
            return;
        }

        var key = AccountKey();
        if (key == null)
        {
            AnswerBox.Text = "Call captions need the AI helper. To add it: ⚙ menu → Sign in to CyvaVo / Upgrade.";
            return;
        }

        _capLines.Clear();
        _capPartial.Clear();
        CaptionsBox.Text = "";
        SavePrompt.Visibility = Visibility.Collapsed;
        _listenStarted = DateTime.UtcNow;
        CallBox.Visibility = Visibility.Visible;
        ListenBtn.Content = "⏹ Stop listening";
        _listenWindow = this;
        // Removing before adding keeps the Closed handler attached only once.
        Closed -= ListenWindowClosed;
        Closed += ListenWindowClosed;
        // Both callbacks go through Dispatcher.BeginInvoke so that caption and status updates run
        // on the UI thread.
        _listener = new CallListener(key,
            (who, text, final) => Dispatcher.BeginInvoke(() => OnCaption(who, text, final)),
            msg => Dispatcher.BeginInvoke(() => CallStatus.Text = msg));
        FillTheirLanguages();
        _listener.TheirLanguage = _theirLang;
        try
        {
            _listener.Start();
            StartQuestionFinder();
        }
        catch (Exception ex)
        {
            LogError("Call captions: couldn't start: " + ex.Message);
            // The started state is rolled back before the error text is shown.
            await StopListeningAsync();
            CallStatus.Text = "Couldn't start listening: " + ex.Message;
        }
    }

    private static async Task OfferRestoreAsync()
    {
        var backup = Chats().Backup;
        // The restore is offered at most once, and only when there are no conversations and a
        // token exists.
        if (backup.RestoreOffered || Chats().Convs.Count > 0 || AccountToken() == null) return;
        try
        {
            var res = await ChatsCall("/backup", null);
            // RestoreOffered is set only after a backup is found. The "at" value is in Unix
            // milliseconds and is sent on as local time.
            if (res.TryGetProperty("none", out _)) return;
            backup.RestoreOffered = true;
            SaveChats();
            _chatsView?.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new
            {
                type = "restore-offer",
                at = DateTimeOffset.FromUnixTimeMilliseconds(res.GetProperty("at").GetInt64()).LocalDateTime
            }));
        }
        catch { }
    }
}
