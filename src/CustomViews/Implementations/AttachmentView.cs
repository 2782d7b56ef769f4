/*
 * Shows one voicemail attachment as a list button with a localized title, a localized hint and a
 * microphone icon. Clicking it opens the attachment's playback popup through PopupMediaplayer.
 */
using System;
using Android.App;
using Android.Content;
using PeldaTro.CustomViews.Implementations;
using GarneMex;
using Android.Views;
using Android.Widget;
using Android.Graphics;

using GarneMex.Callback;

namespace PeldaTro.CustomViews.Implementations
{
    public class AttachmentView : ListElementButton
    {
        private Attachment _attachment;
        public Attachment attachment { get => _attachment; }
        public static readonly Bitmap voicemailBitmap;
        public static readonly Bitmap scaledVoicemailBitmap;

        /// <summary>
        /// Runs once, before the first AttachmentView is built. It decodes the icon and scales it
        /// to 25 density-independent pixels (75x75 px at density 3.0), so all rows share one
        /// bitmap.
        /// </summary>
        static AttachmentView()
        {
            voicemailBitmap = Android.Graphics.BitmapFactory.DecodeResource(solvelor.PeldaTro.Main.MainActivity.ApplicationContext.Resources, Resource.Mipmap.outline_mic_24);
            int size = (int)(solvelor.PeldaTro.Main.MainActivity.Resources.DisplayMetrics.Density * 25);
            scaledVoicemailBitmap = Android.Graphics.Bitmap.CreateScaledBitmap(voicemailBitmap, size, size, true);
        }

        public AttachmentView(Attachment attachment) : base(solvelor.PeldaTro.Main.MainActivity)
        {
            _attachment = attachment;
            Text = ProgramManager.MainHandler.GetStringByKeyName("voicemail_message");
            Value = ProgramManager.MainHandler.GetStringByKeyName("click_to_listen");
            Image = scaledVoicemailBitmap;
        }

        /// <summary>
        /// Opens the popup player for this row's attachment. PopupMediaplayer itself refuses to
        /// open a second dialog.
        /// </summary>
        private void OnClick(object sender, EventArgs args)
        {
            _attachment.PopupMediaplayer();
        }
    }
}
