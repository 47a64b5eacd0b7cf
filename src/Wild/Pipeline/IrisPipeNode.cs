/*
 * Converts .ifc and .ivr files by running an external IrisPipe executable that writes a glTF file
 * into a fresh temporary folder; any other file path passes through unchanged. Run stops any
 * earlier process, removes the old folder, registers cleanup, starts the process and launches a
 * coroutine. ProcessManager turns stdout, stderr and exit events into messages on a queue. Each
 * frame the coroutine drains that queue and routes the messages through IrisPipeRouter, whose
 * error or exit handling calls FinishError or FinishSuccess. On success, the first .glb or .gltf
 * file found in the folder becomes the output path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Port.Async;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Process = System.Diagnostics.Process;

namespace Wild.Pipeline
{
    public class IrisPipeNode : ImporterPipelineNode
    {
        public enum InPins
        {
            FILEPATH_STRING = 0
        }
        public enum OutPins
        {
            FILEPATH_STRING = 0
        }
        
        public override string friendlyName => "Iris Pipe";

        /// <summary>
        /// Kept from Run so the cleanup action can be registered on this run's cleanupActions list.
        /// </summary>
        private RunArgs runArgs;

        /// <summary>
        /// A const double less than 100 that roughly describes how much computation this
        /// node will do relative to the other nodes in the pipeline.
        /// </summary>
        private const double segmentWeight = 10.0;

        /// <summary>
        /// The three placeholders are replaced in Run, and both the output and temporary folder
        /// arguments receive the same temporary path.
        /// </summary>
        const string ArgsTemplate = "\"{filename}\" --out=\"{outfolder}\" --tmp=\"{tmpfolder}\" "+
                                "--output-type=glb "+
                                "--flag=147 "+
                                "--units=Undefined "+
                                "--is-up-axis-y=0 "+
                                "--decimation-error-threshold=1e-08 "+
                                "--decimation-angle-threshold=30 "+
                                "--texture-processing-skew-threshold=0.03 "+
                                "--texture-processing-enabledebug=0 "+
                                "--texture-processing-threads=-1 "+
                                "--texture-processing-flag=12 "+
                                "--texture-processing-maxpixel-sqrt=1024 "+
                                "--occ_tolerance=1e-8";

        /// <summary>
        /// One process and one folder belong to each node instance and are reused across runs,
        /// which is why Run first stops and deletes the previous ones.
        /// </summary>
        private readonly ProcessManager processManager = new ProcessManager();
        private readonly TmpFolder tmpFolder = new TmpFolder();

        private readonly ProcessArgs defaultProcessArgs = new ProcessArgs
        {
            workingDirectory = Path.Combine(Application.streamingAssetsPath, "IrisPipe"),
            fileName = "IrisPipe.exe",
        };

        /// <summary>
        /// Only these extensions are sent to the process. They are compared lowercased with the
        /// leading dot, so "model.IFC" is processed and "scan.obj" passes through.
        /// </summary>
        private static readonly string[] ProcessedFormats = new[] {".ifc", ".ivr"};

        public IrisPipeNode()
        {
            AddInPin(new StringPin());
            AddOutPin(new StringPin());
        }

        public override void Run(RunArgs args) {

            Begin();

            // Clearing the previous run first keeps a rerun from leaving an old process alive or
            // an old folder on disk.
            processManager.Stop();
            tmpFolder.Delete();

            {
                try
                {
                    runArgs = args;
                    var fileName = (string)inPins[0].data;

                    // Some formats require no processing, so pass them through to the next node
                    if (IsPassthrough(fileName))
                    {
                        outPins[0].data = fileName;
                        Finish(new NodeResult(null));
                        return;
                    }

                    tmpFolder.Create();
                    // The run's cleanup also kills the process and removes the folder, covering
                    // runs that end before FinishSuccess or FinishError are reached.
                    runArgs.cleanupActions.Add(e =>
                    {
                        processManager.Stop();
                        tmpFolder.Delete(); 
                    });

                    var processArgs = defaultProcessArgs;
                    {
                        processArgs.args = ArgsTemplate
                                            .Replace("{filename}", QuoteSafe(fileName))
                                            .Replace("{outfolder}", QuoteSafe(tmpFolder.path))
                                            .Replace("{tmpfolder}", QuoteSafe(tmpFolder.path));
                    }
                    processManager.Start(processArgs);

                    // The node is passed in so the coroutine can stop polling once the node is no
                    // longer running, even if the process never reports back.
                    var updateArgs = new UpdateArgs
                    {
                        processManager = processManager,
                        node = this,
                        file = fileName,
                        outputFolder = tmpFolder.path,
                        tmpFolder = tmpFolder.path,
                    };
                    // Run returns here without finishing; completion comes later through
                    // FinishSuccess or FinishError, called by the router.
                    args.coroutineRunner.StartCoroutine(
                        UpdateCo(updateArgs, FinishSuccess, FinishError)
                    );
                }
                catch (Exception e)
                {
                    Finish(new NodeResult(e));
                }
            }
        }

        public override void AllocateProgressSegments(Port.Progress progress) {
            this.progress = progress; 
            // The weight is relative to the other segments, so this node gets 10 parts of the
            // total progress bar.
            progressSegment = progress.AddSegment(segmentWeight);
        }

        // Paths never contain double quotes, so dropping them keeps a value inside its quoted argument
        private static string QuoteSafe(string value)
        {
            return value?.Replace("\"", "");
        }

        private bool IsPassthrough(string filename)
        {
            // A path without an extension gives an empty string, which matches nothing and so
            // passes through. A null path makes ToLower throw, and Run's catch reports that error.
            var ext = Path.GetExtension(filename).ToLower();
            foreach (var p in ProcessedFormats)
            {
                if (p == ext) return false;
            }
            return true;
        }

        private void FinishSuccess() {
            // Stopping also detaches the event handlers, so no further messages are queued for
            // this run.
            processManager.Stop();
            var file = GetOutputFile(tmpFolder.path);
            if (string.IsNullOrEmpty(file))
            {
                // Hit a case where there is no output file generated, typically due to an exception being thrown
                Finish(new NodeResult(new Exception("No file generated")));
                return;
            }
            outPins[0].data = file;
            Finish(new NodeResult(null));
        }

        private void FinishError(Exception e) {
            processManager.Stop();
            Finish(new NodeResult(e));
        }

        private string GetOutputFile(string dir)
        {
            // If several glTF files are present, whichever one Directory.GetFiles lists first is
            // used.
            var files = Directory.GetFiles(dir);
            foreach (var file in files)
            {
                var ext = Path.GetExtension(file).ToLower();
                if (ext == ".glb" || ext == ".gltf") return file;
            }
            
            return null;
        }
        
        private sealed class ProcessArgs
        {
            public string workingDirectory;
            public string fileName;
            public string args;
        }

        /// <summary>
        /// Bundles what the static coroutine needs, since it cannot reach the node's instance
        /// fields.
        /// </summary>
        private struct UpdateArgs
        {
            public ProcessManager processManager { get; set; }
            public ImporterPipelineNode node { get; set; }
            public string file { get; set; }
            public string outputFolder { get; set; }
            public string tmpFolder { get; set; }
        }

        private interface ProcessRouter
        {
            bool running { get; }
            // ProcessMessage is a struct, so make sure it's passed by value
            void Route(ProcessMessage m);
        }

        /// <summary>
        /// Finished messages carry no text, so message is null for them.
        /// </summary>
        private struct ProcessMessage
        {
            public enum MessageType
            {
                Output,
                Error,
                Finished,
            }

            public MessageType messageType;
            public string message;

            public static ProcessMessage Output(string message)
            {
                return new ProcessMessage
                {
                    messageType = MessageType.Output,
                    message = message,
                };
            }

            public static ProcessMessage Error(string message)
            {
                return new ProcessMessage
                {
                    messageType = MessageType.Error,
                    message = message,
                };
            }

            public static ProcessMessage Finished()
            {
                return new ProcessMessage
                {
                    messageType = MessageType.Finished,
                };
            }
        }

        /// <summary>
        /// The coroutine polls once per frame. It pops everything queued since the last frame,
        /// routes it in order, then yields. It exits when either the node or the router stops
        /// running. If the node stops first, neither callback is called.
        /// </summary>
        private static IEnumerator UpdateCo(UpdateArgs args, Action successFn, Action<Exception> errorFn)
        {
            var queue = new List<ProcessMessage>();
            ProcessRouter router = new IrisPipeRouter(successFn, errorFn);

            while (args.node.running && router.running)
            {
                args.processManager.outputQueue.PopTo(queue, true);
                foreach (var m in queue)
                {
                    router.Route(m);
                }
                yield return null;
            }
        }

        // Handles FORMAT and NAME messages, usually from process stdout
        private sealed class IrisPipeRouter : ProcessRouter
        {
            public bool running
            {
                get { return _running; }
            }
 
            private readonly Action successFn;
            private readonly Action<Exception> errorFn;
            private string outputFormat;
            private string outputName;
            private bool _running = true;

            public IrisPipeRouter(Action successFn, Action<Exception> errorFn)
            {
                this.successFn = successFn;
                this.errorFn = errorFn;
            }

            public void Route(ProcessMessage m)
            {
                switch (m.messageType)
                {
                    case ProcessMessage.MessageType.Error: RouteError(m); break;
                    case ProcessMessage.MessageType.Finished: RouteFinished(m); break;
                    case ProcessMessage.MessageType.Output: RouteOutput(m); break;
                }
            }

            /// <summary>
            /// Any non-empty stderr line counts as a failure, even if the process would go on to
            /// write an output file.
            /// </summary>
            private void RouteError(ProcessMessage m)
            {
                _running = false;
                errorFn(new Exception(m.message));
            }

            /// <summary>
            /// Process exit is treated as success without reading an exit code; FinishSuccess then
            /// fails the run if no glTF file exists.
            /// </summary>
            private void RouteFinished(ProcessMessage m)
            {
                _running = false;
                successFn();
            }

            private void RouteOutput(ProcessMessage m)
            {
                // Lines are matched by exact prefix, so "FORMAT: glb" stores "glb" and any other
                // line is ignored.
                if (string.IsNullOrEmpty(m.message)) return;

                if (m.message.StartsWith("FORMAT: "))
                {
                    outputFormat = m.message.Remove(0, "FORMAT: ".Length);
                    return;
                }

                if (m.message.StartsWith("NAME: "))
                {
                    outputName = m.message.Remove(0, "NAME: ".Length);
                }
            }
        }

        private sealed class ProcessManager
        {
            private Process process;
            /// <summary>
            /// Filled from the Process event callbacks, which run on thread-pool threads, and
            /// drained by the coroutine on the main thread.
            /// </summary>
            public readonly Shuttle<ProcessMessage> outputQueue = new Shuttle<ProcessMessage>(0);

            public void Start(ProcessArgs args)
            {
                // Stopping first means one manager never owns two processes or keeps handlers
                // attached to an old one.
                Stop();

                outputQueue.PopFast();

                process = new Process();
                process.StartInfo.WorkingDirectory = args.workingDirectory;
                var filename = Path.Combine(args.workingDirectory, args.fileName);
                process.StartInfo.FileName = filename; //Base path in the exe (application folder)
                process.StartInfo.Arguments = args.args;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                // Without EnableRaisingEvents the Exited event never fires, and no Finished
                // message would ever reach the router.
                process.EnableRaisingEvents = true;
                process.OutputDataReceived += OutputHandler;
                process.ErrorDataReceived += ErrorHandler;
                process.Exited += ExitHandler;
                process.Start();
                // The async reads must begin after Start, or the OutputDataReceived and
                // ErrorDataReceived handlers receive nothing.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            public void Stop()
            {
                if (process == null) return;
                try
                {
                    // HasExited and Kill can throw, for example when the process has already ended
                    // or was never started. The error is only logged so that the handlers below
                    // are still detached.
                    if (!process.HasExited) process.Kill();
                }
                catch (Exception e)
                {
                    Debug.Log("IrisPipeNode.ProcessManager.Stop() error=" + e.Message);
                }
                process.OutputDataReceived -= OutputHandler;
                process.ErrorDataReceived -= ErrorHandler;
                process.Exited -= ExitHandler;
                process = null;
            }

            public bool IsRunning()
            {
                // Returns false both when there is no process and when its state cannot be read.
                if (process == null) return false;

                try
                {
                    return !process.HasExited;
                }
                catch (Exception)
                {
                    // ignored
                }

                return false;
            }

            private void OutputHandler(object sendingProcess, DataReceivedEventArgs outLine)
            {
                // The event also fires with null Data when the stream closes, so empty and null
                // lines are dropped rather than queued.
                if (!string.IsNullOrEmpty(outLine.Data))
                {
                    outputQueue.Push(ProcessMessage.Output(outLine.Data));
                }
            }

            private void ErrorHandler(object sender, DataReceivedEventArgs e)
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    outputQueue.Push(ProcessMessage.Error(e.Data));
                }
            }

            private void ExitHandler(object sender, EventArgs e)
            {
                outputQueue.Push(ProcessMessage.Finished());
            }
        }

        private sealed class TmpFolder
        {
            /// <summary>
            /// Null until Create is called and again after Delete, which is what Delete's empty
            /// check relies on.
            /// </summary>
            public string path => _path;

            private string _path;

            public string Create()
            {
                Delete();
                var tmpPath = System.IO.Path.GetTempPath();
                // The random name gives each run its own folder under the system temp directory.
                var newPath = Path.Combine(tmpPath, "twirispipe_" + Path.GetRandomFileName());
                Directory.CreateDirectory(newPath);
                _path = newPath;
                return _path;
            }

            public void Delete()
            {
                if (string.IsNullOrEmpty(_path)) return;
                try
                {
                    // Deletes the folder recursively. On failure the error is logged and the path
                    // is forgotten anyway, so that folder is not retried.
                    Directory.Delete(_path, true);
                }
                catch (Exception e)
                {
                    Debug.Log("IrisPipeNode failed to delete directory " + _path + ": " + e.Message);
                }
                _path = null;
            }
        }
    }
}
