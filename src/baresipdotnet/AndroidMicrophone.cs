/*
 * Captures microphone audio on Android and feeds it to the Baresip amic module. Start launches a
 * background thread that, while isRunning is set, builds an AudioRecord from the sample rate,
 * ptime and channel count Baresip reports. It then reads one packet of 16-bit PCM at a time and
 * hands it to SendAudioToAmicModule. All state is static and shared with Stop, which releases the
 * recorder under the same mutex.
 */
using System;
using System.Linq;
using System.Text;
using Android.Media;
using Android.Content;
using Java.Lang;
using Java.IO;
using System.Threading;


namespace baresipdotnet
{
    public class AndroidMicrophone
    {

        static bool isRunning = false;

        /// <summary>
        /// Guards audioRecorder, audioBuffer and readBytesSize; the capture thread holds it for a
        /// whole pass including the read, so Stop waits for that read to return.
        /// </summary>
        static readonly object mutex = new object();
        static int readBytesSize = 0;
        static byte[] audioBuffer;
        static AudioRecord audioRecorder;
        static System.Threading.Thread t;

        public static void Start()
        {
            if (isRunning)
            {
                System.Console.WriteLine("Android Microphone is already running. stopping it and restarting");
                Stop();
            }
            lock (mutex)
            {
                isRunning = true;
                t = new System.Threading.Thread(CaptureThread);
                System.Console.WriteLine("start mic thread");
                t.Start();
            }
        }

        /// <summary>
        /// isRunning is cleared before taking the lock so the loop ends after its current pass;
        /// exceptions from stopping or releasing the recorder are only logged.
        /// </summary>
        public static void Stop()
        {
            isRunning = false;
            lock (mutex)
            {
                if (audioRecorder != null)
                {
                    try
                    {
                        System.Console.WriteLine("audioRecorder stop");
                        audioRecorder.Stop();
                        audioRecorder.Release();
                        audioRecorder = null;
                    }
                    catch (System.Exception e)
                    {
                        System.Console.WriteLine("AndroidMicrohone stop exception");
                        System.Console.WriteLine(e.StackTrace);
                    }
                }
            }
        }

        public static void CaptureThread()
        {
            // The 100 ms pause is deferred to the start of the next pass so the sleep happens
            // outside the lock and never blocks Stop.
            bool bSleep = false;

            while (isRunning)
            {
                if (bSleep)
                {
                    System.Threading.Thread.Sleep(100);
                    bSleep = false;
                }
                lock (mutex)
                {
                    try
                    {
                        if (audioRecorder == null)
                        {
                            int smp_rate = Baresip.GetAmicSamplerate();
                            int ptime = Baresip.GetAmicPtime();

                            int channels = Baresip.GetAmicChannels();

                            System.Console.WriteLine("read from amic module: sr: " + smp_rate + ", ptime: " + ptime + ", channels: " + channels);
                            // A non-positive value leaves the recorder null, and the loop sleeps
                            // and asks the module again.
                            if (smp_rate > 0 && ptime > 0 && channels > 0)
                            {

                                Android.Media.ChannelIn channel_mode = (channels == 2) ? ChannelIn.Stereo : ChannelIn.Mono;

                                // Bytes per packet of 16-bit samples: 48000 Hz, 20 ms, mono gives
                                // 48000/1000*2*20*1 = 1920. Integer division drops fractions, so
                                // 22050 Hz counts as 22 samples per ms.
                                readBytesSize = smp_rate / 1000 * 2 * ptime * channels;

                                System.Console.WriteLine("readBytesSize: " + readBytesSize);

                                if (audioBuffer == null || audioBuffer.Length != readBytesSize)
                                {
                                    System.Console.WriteLine("allocate new byte-array");
                                    audioBuffer = new byte[readBytesSize];
                                }

                                int minBufferSize = AudioRecord.GetMinBufferSize(smp_rate, channel_mode, Android.Media.Encoding.Pcm16bit);
                                audioRecorder = new AudioRecord(AudioSource.VoiceCommunication, smp_rate, channel_mode, Android.Media.Encoding.Pcm16bit, System.Math.Max(audioBuffer.Length, minBufferSize));

                                // A recorder that failed to initialize is released and left null,
                                // so the next pass sleeps and retries.
                                if (audioRecorder.State != Android.Media.State.Initialized)
                                {
                                    audioRecorder.Release();
                                    audioRecorder = null;
                                }
                                else
                                {
                                    audioRecorder.StartRecording();
                                }
                            }
                        }
                        if ((audioRecorder == null) || (readBytesSize <= 0))
                        {
                            bSleep = true;
                            continue;
                        }


                        int bytesRead = audioRecorder.Read(audioBuffer, 0, readBytesSize);
                        // Zero or a negative error code drops the recorder; this continue sets no
                        // sleep, so a rebuild is attempted on the very next pass.
                        if (bytesRead <= 0)
                        {
                            System.Console.WriteLine("AndroidMicrophone audioRecoder: bytesRead = " + bytesRead);
                            System.Console.WriteLine("doing reinit....");
                            audioRecorder.Stop();
                            audioRecorder.Release();
                            audioRecorder = null;
                            continue;
                        }

                        Baresip.SendAudioToAmicModule(audioBuffer, bytesRead);

                    }
                    catch (System.Exception e)
                    {
                        // Any exception, including one from building the recorder, is logged and
                        // followed by a 100 ms pause before the next attempt.
                        System.Console.WriteLine("AndroidMicrophone exception!!");
                        System.Console.Out.WriteLine(e.Message);
                        System.Console.Out.WriteLine(e.StackTrace);
                        bSleep = true;
                        continue;
                    }
                }
            }

        }

    }
}
