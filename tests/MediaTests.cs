using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using LE.Model;
using LE2.Model.Media;
using Xunit;

namespace Jalromex.Tests
{
    /// <summary>
    /// The media jobs' parts that run without GDI+, DirectShow or the WPF dispatcher: how a slot's path picks its
    /// source, the colour analyser on known hue/saturation/intensity arrays, ffmpeg's absence, thumbnail freshness.
    /// </summary>
    public class MediaTests
    {
        private static string missingFile(string name)
        {
            // The tests never create this folder, so every file path built on it fails to open and
            // no real file is touched.
            return Path.Combine(Path.GetTempPath(), "jalromex-no-such-dir", name);
        }

        /// <summary>
        /// Gives a slot the path and returns the media source type it built. Every path here names a media that
        /// cannot open (missing file, unknown live string, no screen, no Spout/NDI): the slot holds the source with its
        /// error, or, where the source's constructor throws, the exception's stack says which source the slot created.
        /// </summary>
        private static Type sourceTypeBuiltFor(string path)
        {
            var slot = new MediaSlot(0, new object(), null, null, null);
            Exception e = Record.Exception(() => slot.setSourceFromPath(path, "media"));
            // When a source keeps its own opening error, the slot holds it and its type answers
            // directly.
            if (slot.Source != null) return slot.Source.GetType();
            Assert.NotNull(e);
            Type built = null;
            // Frames run from the throwing method outward. A base class constructor sits inside
            // the derived one, so the last match found is the type actually requested.
            foreach (StackFrame frame in new StackTrace(e).GetFrames())
            {
                if (frame.GetMethod() is ConstructorInfo ctor && typeof(MediaSource).IsAssignableFrom(ctor.DeclaringType))
                {
                    built = ctor.DeclaringType; // the outermost constructor is the type the slot asked for
                }
            }
            // This is null when no MediaSource constructor is on the stack, which makes the
            // caller's equality check fail.
            return built;
        }

        [Theory]
        [InlineData("@live", typeof(LiveMediaSource))]
        [InlineData("@screen", typeof(ScreenCaptureMediaSource))]
        [InlineData("@spout sender", typeof(SpoutMediaSource))]
        [InlineData("@ndi sender", typeof(NDIMediaSource))]
        [InlineData("clip.gif", typeof(AnimatedGifMediaSource))]
        [InlineData("photo.jpe", typeof(ImageMediaSource))]
        [InlineData("clip.mp4", typeof(VideoMediaSource))]
        public void ASlotsPathPicksTheSourceType(string path, Type expected)
        {
            // Strings starting with "@" are live names and pass unchanged. File names go into the
            // missing folder, so only the extension picks the source.
            if (!path.StartsWith("@"))
            {
                path = missingFile(path);
            }
            Assert.Equal(expected, sourceTypeBuiltFor(path));
        }

        /// <summary>A converter of the given size whose arrays are filled as its conversion of a bitmap would.</summary>
        private static BitmapHSIConverter converter(int width, int height, double hue, double saturation, double intensity)
        {
            // no bitmap behind it (GDI+ does not run here); built by reflection as the tests compile against an
            // older System.Drawing.Common than the program's, which BitmapData's constructor names
            var source = (BitmapData)Activator.CreateInstance(typeof(BitmapData), new object[] { null });
            var converter = new BitmapHSIConverter(source, false, width, height);
            // The arrays hold one value per pixel, width*height in all, and are indexed row by
            // row.
            for (int i = 0; i < width * height; i++)
            {
                setPixel(converter, i, hue, saturation, intensity);
            }
            return converter;
        }

        private static void setPixel(BitmapHSIConverter converter, int index, double hue, double saturation, double intensity)
        {
            converter.Hues[index] = hue;
            converter.Saturations[index] = saturation;
            converter.Intensities[index] = intensity;
        }

        [Fact]
        public void TheColourAnalyserFindsTheHueAndIntensityOfAnImage()
        {
            // pure green (120 degrees = 33.33 on the converter's 0..100 scale), full saturation, half intensity
            var analyser = new BitmapColorAnalyser(converter(6, 6, 120 / 3.6, 100, 50));
            analyser.evaluate();

            Assert.Equal(120, analyser.OverallColor.h);
            Assert.Equal(1, analyser.OverallColor.s, 3);
            Assert.Equal(0.5, analyser.OverallColor.i, 3);
        }

        [Fact]
        public void EachRegionReadsItsPartOfTheImageAndGreysGiveNoHue()
        {
            // a light grey image (no hue) with a blue 2x2 square in its bottom-left corner; the converter's rows
            // go from the bottom up, so the square is at the start of the arrays
            BitmapHSIConverter conv = converter(6, 6, double.MinValue, 0, 90);
            // In a 6-wide image, 0 and 1 start the first row and 6 and 7 start the second, which
            // together make the 2x2 square.
            foreach (int index in new[] { 0, 1, 6, 7 })
            {
                setPixel(conv, index, 240 / 3.6, 100, 50);
            }
            var analyser = new BitmapColorAnalyser(conv);
            analyser.evaluate();

            // Region 6 is the bottom-left block the square fills, so it reads pure blue.
            HSIColor bottomLeft = analyser.getRegionColor(6);
            Assert.Equal(240, bottomLeft.h);
            Assert.Equal(1, bottomLeft.s, 3);
            Assert.Equal(0.5, bottomLeft.i, 3);

            HSIColor topRight = analyser.getRegionColor(2);
            // A grey region carries no hue, so only its saturation and intensity are checked.
            Assert.Equal(0, topRight.s, 3);
            Assert.Equal(0.9, topRight.i, 3);
        }

        [Fact]
        public void TheHueHoldsUntilANewHueOutweighsItTwice()
        {
            BitmapHSIConverter conv = converter(6, 6, 120 / 3.6, 100, 50);
            var analyser = new BitmapColorAnalyser(conv);
            analyser.evaluate();
            Assert.Equal(120, analyser.OverallColor.h);

            // 20 of 36 pixels move to 124 degrees: the most counted hue, but not twice the current one
            for (int i = 0; i < 20; i++)
            {
                setPixel(conv, i, 124 / 3.6, 100, 50);
            }
            analyser.evaluate();
            Assert.Equal(120, analyser.OverallColor.h);

            // all pixels at 124 degrees: the hue follows
            for (int i = 20; i < 36; i++)
            {
                setPixel(conv, i, 124 / 3.6, 100, 50);
            }
            analyser.evaluate();
            Assert.Equal(124, analyser.OverallColor.h);
        }

        private static WorkProgress endedProgress(Action<WorkProgress> start)
        {
            var progress = new WorkProgress();
            var ended = new ManualResetEventSlim();
            // Ended is raised from the worker's thread. The 10-second wait turns a thread that
            // never ends into a failure instead of a hang.
            progress.Ended += () => ended.Set();
            start(progress);
            Assert.True(ended.Wait(TimeSpan.FromSeconds(10)), "the transcoder's thread did not end");
            return progress;
        }

        [Fact]
        public void TranscodingWithoutFfmpegEndsWithAWarning()
        {
            // ffmpeg.exe is looked for next to the program, where the tests have none
            Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe")));

            WorkProgress progress = endedProgress(p => new VideoTranscoder().transcode(missingFile("clip.mov"), missingFile("clip-transcoded.avi"), 320, -1, 20, -10, p));

            Assert.Equal("Video Transcoding", progress.Title);
            string warning = Assert.Single(progress.Warnings);
            Assert.Contains("ffmpeg", warning);
            Assert.False(progress.IsCancelled);
        }

        [Fact]
        public void AVideoThumbnailWithoutFfmpegEndsWithAWarning()
        {
            WorkProgress progress = endedProgress(p => new VideoTranscoder().createThumbnailAsync(missingFile("clip.mov"), p));

            Assert.Contains("ffmpeg", Assert.Single(progress.Warnings));
        }

        [Fact]
        public void AThumbnailIsMadeAgainWhenOlderThanItsVideo()
        {
            string dir = Path.Combine(Path.GetTempPath(), "jalromex-media-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string video = Path.Combine(dir, "clip.mov");
                // An empty file is enough, since the check compares existence and write times.
                File.WriteAllText(video, "");
                var transcoder = new VideoTranscoder();

                string thumb;
                Assert.True(transcoder.needToCreateVideoThumbnail(video, out thumb));
                // Asking does not create the thumbnail; it only reports that one is needed and
                // where it would go.
                Assert.Equal(video + ".thumb.jpg", thumb);
                Assert.False(File.Exists(thumb));

                File.WriteAllText(thumb, "");
                // The write times are set a minute apart, so the result does not depend on how
                // finely the file system records them.
                File.SetLastWriteTime(video, DateTime.Now.AddMinutes(-1));
                File.SetLastWriteTime(thumb, DateTime.Now);
                Assert.False(transcoder.needToCreateVideoThumbnail(video, out thumb));

                File.SetLastWriteTime(video, DateTime.Now.AddMinutes(1));
                Assert.True(transcoder.needToCreateVideoThumbnail(video, out thumb));
            }
            finally
            {
                // The folder is deleted in finally, so it is removed even when an assertion fails.
                Directory.Delete(dir, true);
            }
        }
    }
}
