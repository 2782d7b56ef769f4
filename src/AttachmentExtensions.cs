/*
 * Streams an attachment's audio from the web service into a popup dialog with a seek bar.
 * PopupMediaplayer builds a MediaPlayer and a dialog, uses a static flag to keep a second popup
 * from opening, then gives the player the attachment URL with a Basic authorization header and
 * prepares it asynchronously. MediaPlayerListener takes over once the player is ready: it starts
 * playback, shows the duration, and runs a 100 ms timer that moves the position display while the
 * dialog is showing. DialogListener sends both the Stop button and dismissal to one callback,
 * which clears the flag and releases the player.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Media;
using Android.Net;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Lang;
using PeldaTro.CustomViews.Implementations;
using GarneMex;

using GarneMex.Callback;
using static Android.Content.Res.Resources;
using Boolean = Java.Lang.Boolean;
using Object = Java.Lang.Object;
using String = System.String;

namespace PeldaTro
{
    public static class AttachmentExtension
    {
        /// <summary>
        /// The flag is static, so every call shares it. It is set when a popup is shown and cleared
        /// by the dialog close callback, so at most one playback dialog is open at a time.
        /// </summary>
        private static bool attachmentOpen = false;

        public static void PopupMediaplayer(this Attachment attachment)
        {
            try
            {
                int timebefore = DateTime.Now.Millisecond;
                MediaPlayer mediaPlayer = new MediaPlayer();
                System.Console.WriteLine("MediaPlayer constructor took " + (DateTime.Now.Millisecond - timebefore).ToString() + "ms");

                // Pressing Stop also dismisses the dialog, so OnClick and OnDismiss can both fire.
                // The flag check makes Stop, Reset and Dispose run only on the first of them.
                DialogListener dialogListener = new DialogListener(new DialogListener.Callback(() =>
                {
                    if (attachmentOpen)
                    {
                        attachmentOpen = false;
                        mediaPlayer.Stop();
                        mediaPlayer.Reset();
                        mediaPlayer.Dispose();
                    }
                }));

                AlertDialog alertDialog = new AlertDialog.Builder(new ContextThemeWrapper(solvelor.PeldaTro.Main.MainActivity, 16974123))
                                        .SetMessage(ProgramManager.MainHandler.GetStringByKeyName("loading") + " ...")
                                        .SetView(Resource.Layout.Dialog_Audiomail_Playback)
                                        .SetNegativeButton(Resource.String.stop, dialogListener)
                                        .SetOnDismissListener(dialogListener)
                                        .Create();

                // A popup is already open, so the new player and dialog are discarded without
                // being shown and the current playback carries on.
                if (attachmentOpen)
                {
                    mediaPlayer.Dispose();
                    alertDialog.Dispose();
                    return;
                }

                attachmentOpen = true;
                alertDialog.Show();

                // Removes the location part from the web service URL, leaving the base that the
                // attachment's relative DownloadUrl is appended to.
                string baseUrl = ProgramManager.WsUrl.Replace(ProgramManager.UrlLocation, "");
                Android.Net.Uri uri = Android.Net.Uri.Parse(baseUrl + attachment.DownloadUrl);

                Dictionary<string, string> headers = new Dictionary<string, string>();
                // Passing the headers to SetDataSource sends this Basic authorization header with
                // the stream request.
                headers["Authorization"] = "Basic " + ProgramManager.getBasicWebAuthorization();

                // One listener object handles prepare, completion and error, and later also
                // handles the seek bar.
                MediaPlayerListener mplistener = new MediaPlayerListener(alertDialog, attachment);

                mediaPlayer.SetDataSource(Application.Context, uri, headers);             
                mediaPlayer.SetOnPreparedListener(mplistener);
                mediaPlayer.SetOnCompletionListener(mplistener);
                mediaPlayer.SetOnErrorListener(mplistener);
                // Returns at once. Playback starts in OnPrepared, so the dialog shows the loading
                // message until the stream is ready.
                mediaPlayer.PrepareAsync();
                System.Console.WriteLine("ATTACHMENT: FINISH");
            }
            catch (System.Exception e)
            {
                // Failures while building or starting the player are only written to the console.
                System.Console.WriteLine(e.ToString());
            }
        }
    }

    /// <summary>
    /// Runs the playback dialog after preparation. It fills the duration, starts the player, polls
    /// the position and lets the user seek. Completion and error both dismiss the dialog.
    /// </summary>
    public class MediaPlayerListener : Java.Lang.Object, MediaPlayer.IOnPreparedListener, MediaPlayer.IOnCompletionListener, MediaPlayer.IOnErrorListener, SeekBar.IOnSeekBarChangeListener
    {

        private AlertDialog alertDialog;
        private Attachment attachment;

        /// <summary>
        /// This stays null until OnPrepared, so user seeks made before then are ignored.
        /// </summary>
        private MediaPlayer mediaPlayer = null;
        /// <summary>
        /// The timer fires on a worker thread every 100 ms. Its handler pushes the UI updates
        /// through MainHandler.Run.
        /// </summary>
        System.Timers.Timer timer = new System.Timers.Timer(100);

        public MediaPlayerListener(AlertDialog alertDialog, Attachment attachment)
        {
            this.alertDialog = alertDialog;
            this.attachment = attachment;
        }

        public void OnPrepared(MediaPlayer mediaPlayer)
        {
            this.mediaPlayer = mediaPlayer;
            var current = alertDialog.FindViewById<TextView>(Resource.Id.audiomail_current);
            var duration = alertDialog.FindViewById<TextView>(Resource.Id.audiomail_duration);
            var seekbar = alertDialog.FindViewById<SeekBar>(Resource.Id.audiomail_seekbar);
            // The seek bar range is in milliseconds, matching CurrentPosition and SeekTo.
            seekbar.Max = mediaPlayer.Duration;
            seekbar.SetOnSeekBarChangeListener(this);
            ProgramManager.MainHandler.Run(() =>
            {
                string dur = GetTimeString(mediaPlayer.Duration);
                duration.Text = dur;
            });
            alertDialog.SetMessage(ProgramManager.MainHandler.GetStringByKeyName("playing_voicemail") + ":\n" + attachment.DownloadFilename);
            mediaPlayer.Start();
            timer.Elapsed += delegate (object sen, System.Timers.ElapsedEventArgs eargs)
            {
                ProgramManager.MainHandler.Run(() =>
                {
                    // The timer stops itself once the dialog is closed, so it no longer polls a
                    // player that the close callback has released.
                    if (!alertDialog.IsShowing)
                    {
                        timer.Stop();
                        return;
                    }
                    int pos = mediaPlayer.CurrentPosition;
                    current.Text = GetTimeString(pos);
                    seekbar.SetProgress(pos, true);
                });
            };
            timer.Start();

        }

        /// <summary>
        /// Formats as m:ss with unpadded minutes. For example, 125000 ms gives s=125, m=2 and
        /// remainder 5, so the result is "2:05". 3661000 ms gives "61:01", because hours are not
        /// split out.
        /// </summary>
        private String GetTimeString(int msTime)
        {
            var s = msTime / 1000;
            var m = s / 60;
            var sLessThanMinute = s % 60;

            return m + ":" + (sLessThanMinute).ToString().PadLeft(2, '0');
        }

        public void OnCompletion(MediaPlayer mediaPlayer)
        {
            // Dismissing fires DialogListener's dismiss path, which stops and releases the player.
            alertDialog.Dismiss();
            timer.Stop();
        }

        public bool OnError(MediaPlayer mp, [GeneratedEnum] MediaError what, int extra)
        {
            System.Console.WriteLine("MediaPlayerListener.OnError");
            alertDialog.Dismiss();
            AlertDialog alert = new AlertDialog.Builder(new ContextThemeWrapper(solvelor.PeldaTro.Main.MainActivity, 16974123))
                            .SetMessage(ProgramManager.MainHandler.GetStringByKeyName("voicemail_unavailable"))
                            .Create();
            alert.Show();
            timer.Stop();
            // Returning false tells MediaPlayer the error was not handled, so it goes on to call
            // OnCompletion.
            return false;
        }

        public void OnProgressChanged(SeekBar seekBar, int progress, bool fromUser)
        {
            // Only user drags seek. The timer's own SetProgress calls arrive with fromUser false,
            // so they do not feed back into SeekTo.
            if (mediaPlayer != null && fromUser)
            {
                mediaPlayer.SeekTo(progress);
            }
        }

        public void OnStartTrackingTouch(SeekBar seekBar)
        {
        }

        public void OnStopTrackingTouch(SeekBar seekBar)
        {
        }
    }

    /// <summary>
    /// Sends dialog button clicks and dismissal to a single callback. Because both can fire for one
    /// close, the callback must cope with being called twice.
    /// </summary>
    public class DialogListener : Object, IDialogInterfaceOnClickListener, IDialogInterfaceOnDismissListener
    {

        private Callback callback;

        public DialogListener(Callback callback)
        {
            this.callback = callback;
        }

        public void OnClick(IDialogInterface dialog, int which)
        {
            onCloseDialog();
        }

        public void OnDismiss(IDialogInterface dialog)
        {
            onCloseDialog();
        }

        public void onCloseDialog()
        {
            callback();
        }

        public delegate void Callback();
    }
}
