using System;
using Android.App;
using Android.Content;
using PeldaTro.CustomViews.Implementations;
using PeldaTro.Main;
using PeldaTro.Main.VoiceMailPlayer;
using PeldaTro.Resources;
using Imageloader;
using GarneMex;
using PeldaTro.Webservice.Webrequest;
using PeldaTro.Utils;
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

        static AttachmentView()
        {
            voicemailBitmap = Android.Graphics.BitmapFactory.DecodeResource(MainActivity.INSTANCE.ApplicationContext.Resources, Resource.Mipmap.outline_mic_24);
            int size = (int)(MainActivity.INSTANCE.Resources.DisplayMetrics.Density * 25);
            scaledVoicemailBitmap = Android.Graphics.Bitmap.CreateScaledBitmap(voicemailBitmap, size, size, true);
        }

        public AttachmentView(Attachment attachment) : base(MainActivity.INSTANCE)
        {
            _attachment = attachment;
            Text = ProgramManager.MainHandler.GetStringByKeyName("voicemail_message");
            Value = ProgramManager.MainHandler.GetStringByKeyName("click_to_listen");
            Image = scaledVoicemailBitmap;
        }

        private void OnClick(object sender, EventArgs args)
        {
            _attachment.PopupMediaplayer();
        }
    }
}
