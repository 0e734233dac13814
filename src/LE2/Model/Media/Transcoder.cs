/*
 * Runs the ffmpeg executable that sits beside the application, for two jobs: it makes hidden JPEG
 * thumbnails next to videos, and it transcodes videos to MPEG-4, reporting through a WorkProgress.
 * Thumbnail requests go into one static queue shared by all VideoTranscoder instances. A single
 * background thread drains that queue one video at a time, so only one thumbnail ffmpeg from the
 * queue runs at once. Each transcode call starts its own background thread and parses ffmpeg's
 * stderr to turn the reported time into a percentage. Both paths finish by calling progress.end(),
 * and a cancelled run deletes its partial output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

using LE.Model;

namespace LE2.Model.Media
{
    public class VideoTranscoder
    {
        /// <summary>
        /// Returns true when a thumbnail should be generated: the existing one is older than the
        /// video, or none exists and the folder accepts a new file. Returns false when the
        /// thumbnail is current or when the check throws. The computed path is handed back through
        /// thumbnailPath either way.
        /// </summary>
        public bool needToCreateVideoThumbnail(string videoPath, out string thumbnailPath)
        {
            string thumb = generateThumbnailPath(videoPath);
            thumbnailPath = thumb;

            if (File.Exists(thumb))
            {
                try
                {
                    // A negative comparison means the thumbnail was written before the video's
                    // last change, so it is stale.
                    return File.GetLastWriteTime(thumb).CompareTo(File.GetLastWriteTime(videoPath)) < 0;
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                try
                {
                    // Opening in Append mode creates an empty file, which shows the directory is
                    // writable. The probe is deleted right after so it is not mistaken for a real
                    // thumbnail.
                    using (FileStream fs = File.Open(thumb, FileMode.Append))
                    {
                    }
                    File.Delete(thumb);
                    return true;
                }
                catch
                {
                    // An unwritable location gives false, so makeSureThereIsAThumbnail falls
                    // through to loadThumbnail, which finds no file and does nothing.
                    return false;
                }
            }
        }

        /// <summary>
        /// Static, so every instance shares one queue and one worker. The lock on it also guards
        /// the decision to start a worker.
        /// </summary>
        private static Queue<ThumbnailCreationInfo> m_thumbnailQueue = new Queue<ThumbnailCreationInfo>();

        private class ThumbnailCreationInfo
        {
            public string videoPath;
            public WorkProgress progress;
        }

        /// <summary>
        /// Queues a request and returns at once. Completion is signalled by progress.end(), which
        /// createThumbnail calls on the worker thread.
        /// </summary>
        public void createThumbnailAsync(string videoPath, WorkProgress progress)
        {
            lock (m_thumbnailQueue)
            {
                ThumbnailCreationInfo info = new ThumbnailCreationInfo();
                info.videoPath = videoPath;
                info.progress = progress;

                m_thumbnailQueue.Enqueue(info);

                // The head item stays queued until the worker finishes it, so Count reaches 1 here
                // only when no worker is busy. Later requests just join the queue.
                if (m_thumbnailQueue.Count == 1)
                {
                    Thread thread = new Thread(new ThreadStart(
                    delegate()
                    {
                        createThumbnailsInQueue();
                    }
                    ));
                    thread.Name = "createThumbnails";
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
        }

        private void createThumbnailsInQueue()
        {
            ThumbnailCreationInfo info;
            bool doneWorking = false;
            while (!doneWorking)
            {
                lock (m_thumbnailQueue)
                {
                    // Peek rather than Dequeue keeps the item counted while it is processed, which
                    // stops createThumbnailAsync from starting a second worker.
                    info = m_thumbnailQueue.Count > 0 ? m_thumbnailQueue.Peek() : null;
                }

                if (info != null)
                {
                    // Runs outside the lock so new requests can be queued during the slow ffmpeg
                    // call.
                    createThumbnail(info);
                    lock (m_thumbnailQueue)
                    {
                        m_thumbnailQueue.Dequeue();
                        // The exit decision is made under the same lock used for enqueueing. A
                        // request added after this point therefore sees Count 1 and starts a fresh
                        // worker.
                        doneWorking = m_thumbnailQueue.Count == 0;
                    }
                }
                else
                {
                    doneWorking = true;
                }
            }
        }

        private void createThumbnail(ThumbnailCreationInfo info)
        {
            string videoPath = info.videoPath;
            WorkProgress progress = info.progress;
            // ffmpeg's thumbnail filter picks a representative frame. scale=128:-1 sets the width
            // to 128 and keeps the aspect ratio, and -frames:v 1 writes a single image.
            string arguments = "-i \"{0}\" -vf  \"thumbnail,scale=128:-1\" -frames:v 1 \"{1}\"";
            string destPath = generateThumbnailPath(videoPath);
            arguments = String.Format(arguments, videoPath, destPath);

            try
            {
                // The command has no -y, so any older thumbnail is removed first rather than
                // leaving ffmpeg to face an existing output file.
                if (File.Exists(destPath))
                    File.Delete(destPath);

                // Runs at below-normal priority with a 120000 ms (two minute) limit. Hitting the
                // limit sets progress.IsCancelled, so the branch below also deletes output from
                // timed-out runs.
                executeFFMPEGNoProgress(arguments, progress, ProcessPriorityClass.BelowNormal, 120000);

                if (progress.IsCancelled)
                {
                    try
                    {
                        File.Delete(destPath);
                        return;
                    }
                    catch
                    {
                        return;
                    }
                }
                else
                {
                    try
                    {
                        // Hidden so the thumbnail sits beside the video without showing in normal
                        // folder listings. A failure to set the attribute is ignored.
                        File.SetAttributes(destPath, FileAttributes.Hidden);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception e)
            {
                // Errors such as ffmpeg failing to start become warnings on the progress instead
                // of escaping the worker thread.
                progress.logWarning(e.Message);
            }
            finally
            {
                // end() runs on success, cancel and failure alike, so Ended listeners get a signal
                // in each case.
                progress.end();
            }
        }

        /// <summary>
        /// Starts an asynchronous transcode of videoPath to an MPEG-4 file at width x height with
        /// no audio, optionally adjusting contrast and brightness. It returns before ffmpeg
        /// finishes.
        /// </summary>
        public void transcode(string videoPath, string destPath, int width, int height, double contrast, double brightness, WorkProgress progress)
        {
            // Placeholders are {0} source, {1} destination, {2} width and {3} height, and -y lets
            // ffmpeg overwrite destPath. The -vf quote opened here is closed at the start of the
            // part appended later.
            string commandLine = "-y -i \"{0}\" -vf \"scale={2}:{3}";
            if (contrast != 0 || brightness != 0)
            {
                // Maps the caller's scale to ffmpeg eq values, where 1 means unchanged. Contrast
                // 50 gives 2.0, 100 gives 3.0 and -50 gives 0.5. Brightness 20 gives 0.2. The eq
                // filter is added only when either value is non-zero.
                if (contrast >= 0)
                    contrast = contrast / 50 + 1;
                else
                    contrast = 1 + contrast / 100;

                brightness /= 100;

                commandLine += String.Format(", eq=contrast={0}:brightness={1}", Constants.doubleToString(contrast), Constants.doubleToString(brightness));
            }
            // -an drops the audio track from the output.
            commandLine += "\" -vcodec mpeg4 -q:v 0 -an \"{1}\"";

            commandLine = String.Format(commandLine, videoPath, destPath, width, height);

            progress.Title = "Video Transcoding";
            progress.SubTitle = String.Format("Processing {0} to improve playback performance...", Path.GetFileName(videoPath));

            Thread transcodeThread = new Thread(new ThreadStart(
                delegate
                {
                    try
                    {
                        executeFFMPEG(commandLine, progress);
                        // A cancelled transcode leaves a partial file, so it is removed. A failed
                        // delete is ignored.
                        if (progress.IsCancelled)
                        {
                            try
                            {
                                File.Delete(destPath);
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        progress.logWarning(e.Message);
                    }

                    // Reached after both success and a caught failure, so the caller learns that
                    // the thread finished.
                    progress.end();
                }
                ));
            transcodeThread.Name = "FFMPEG transcoder";
            transcodeThread.IsBackground = true;
            transcodeThread.Start();
        }

        /// <summary>
        /// Runs ffmpeg without reading its output and waits in 200 ms steps until it exits, the
        /// caller cancels, or timeoutMs passes. A process still running after that is killed. If
        /// progress is already cancelled, nothing is started.
        /// </summary>
        private void executeFFMPEGNoProgress(string arguments, WorkProgress progress, ProcessPriorityClass priority, int timeoutMs)
        {
            if (progress.IsCancelled)
                return;

            string ffmpeg = getFFMPEGExe();
            Process proc = new Process();

            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = false;
            proc.StartInfo.FileName = ffmpeg;
            proc.StartInfo.Arguments = arguments;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.RedirectStandardError = false;
            proc.StartInfo.UseShellExecute = false;

            if (!proc.Start())
                throw new Exception("Unable to start ffmpeg process.");

            // A priority class can only be set on a running process, hence this comes after
            // Start().
            proc.PriorityClass = priority;
            
            Stopwatch s = new Stopwatch();
            s.Start();

            do
            {
                if (proc.WaitForExit(200))
                    break;

                if (s.ElapsedMilliseconds > timeoutMs)
                {
                    // A timeout reuses the cancel flag, which both ends this loop and tells the
                    // caller the output is unusable.
                    progress.IsCancelled = true;
                }
            }
            while (!progress.IsCancelled);

            if (!proc.HasExited)
            {
                try
                {
                    proc.Kill();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Runs ffmpeg synchronously and reads its stderr line by line. The first Duration line
        /// sets the total length, and later time= lines update progress.Percent. Lines used for
        /// neither are collected. If no time= line ever appeared and the run was not cancelled,
        /// those lines are thrown as the exception message.
        /// </summary>
        private void executeFFMPEG(string arguments, WorkProgress progress)
        {
            string ffmpeg = getFFMPEGExe();
            // ExplicitCapture leaves only the named groups capturing, so groups 1 to 4 are hh, mm,
            // ss and nn in order. convertTimeCaptureToSeconds relies on that numbering.
            Regex rxProgress = new Regex(@"time=\s*(?<hh>.{2})\:(?<mm>.{2})\:(?<ss>.{2})\.(?<nn>.{2})", RegexOptions.Compiled | RegexOptions.ExplicitCapture);
            Regex rxTime = new Regex(@"Duration:\s*(?<hh>.{2})\:(?<mm>.{2})\:(?<ss>.{2})\.(?<nn>.{2}),", RegexOptions.Compiled | RegexOptions.ExplicitCapture);

            Process proc = new Process();
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = false;
            proc.StartInfo.FileName = ffmpeg;
            proc.StartInfo.Arguments = arguments;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.UseShellExecute = false;

            if (!proc.Start())
                throw new Exception("Unable to start ffmpeg process.");

            StreamReader error = proc.StandardError;

            string oneLine;
            string lines = "";
            bool somethingElseOutput = false;
            int durationSec = -1;
            // ReadLine returns null once ffmpeg closes stderr.
            while ((oneLine = error.ReadLine()) != null)
            {
                if (progress.IsCancelled)
                    break;

                bool isConsumed = false;
                // Until the duration is known, time= lines are not parsed, so no percentage is
                // computed without a total.
                if (durationSec == -1)
                {
                    //parse the duration
                    Match matchTime = rxTime.Match(oneLine);
                    if (matchTime.Success)
                    {
                        isConsumed = true;
                        durationSec = convertTimeCaptureToSeconds(matchTime.Groups);
                    }
                }
                else
                {
                    Match matchProgress = rxProgress.Match(oneLine);
                    if (matchProgress.Success)
                    {
                        isConsumed = true;
                        somethingElseOutput = true;
                        int sec = convertTimeCaptureToSeconds(matchProgress.Groups);
                        // For example, duration 00:02:00.00 gives 120 s and time=00:00:30.00 gives
                        // 30 s, so 30 / 120 * 100 = 25 percent.
                        int percent = (int)((double)sec / (double)durationSec * 100);
                        progress.Percent = percent;
                    }
                }

                // Kept with \r separators to form the exception message if ffmpeg reports no
                // progress.
                if (!isConsumed)
                    lines = lines + oneLine + "\r";
            }

            if (progress.IsCancelled)
            {
                try
                {
                    // Leaving the read loop early does not stop ffmpeg, so it is killed and given
                    // up to 300 ms to exit.
                    proc.Kill();
                    proc.WaitForExit(300);
                }
                catch
                {
                }
            }

            proc.Close();

            // With no progress line, ffmpeg never reported encoding time, so its collected output
            // becomes the error text.
            if (!somethingElseOutput && !progress.IsCancelled)
                throw new Exception(lines);
        }

        private string getFFMPEGExe()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
        }

        /// <summary>
        /// Converts the hh, mm and ss captures to whole seconds and drops the hundredths; 01:02:03
        /// gives 3600 + 120 + 3 = 3723. Captures that are not numbers raise an exception wrapping
        /// the parse error.
        /// </summary>
        private int convertTimeCaptureToSeconds(GroupCollection groups)
        {
            string hh = groups[1].Captures[0].Value;
            string mm = groups[2].Captures[0].Value;
            string ss = groups[3].Captures[0].Value;

            try
            {
                return (Convert.ToInt32(hh) * 3600) + (Convert.ToInt32(mm) * 60) + Convert.ToInt32(ss);
            }
            catch (Exception e)
            {
                throw new Exception("Error parsing the duration", e);
            }
        }

        private string generateThumbnailPath(string videoPath)
        {
            // Keeps the full file name, extension included, so clips\a.avi maps to
            // clips\a.avi.thumb.jpg in the same folder.
            return Path.Combine(Path.GetDirectoryName(videoPath), Path.GetFileName(videoPath) + ".thumb.jpg");
        }
    }
}
