/*
 * Checks TransformConfigTask against a throwaway project folder in the temp directory. Each test
 * object writes a source config, templates with {{...}} placeholders and parameter files at two
 * folder levels, then makes that folder current so the task's relative paths resolve there.
 * Dispose restores the old directory and deletes the tree. Run executes the task into the folder
 * out, and a recording build engine collects warnings for the assertions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using TorviVia.MsBuild;
using Xunit;

namespace TorviVia.Tests
{
    public class TransformConfigTaskTests : IDisposable
    {
        private readonly string _project = Path.Combine(Path.GetTempPath(), "torvivia-transform-" + Guid.NewGuid());
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the directory from
        /// before SetCurrentDirectory changes it.
        /// </summary>
        private readonly string _previousDirectory = Directory.GetCurrentDirectory();
        private readonly BuildEngine _engine = new BuildEngine();

        public TransformConfigTaskTests()
        {
            Write("config/web.config", "<configuration><appSettings><add key=\"a\" value=\"1\" /><add key=\"keep\" value=\"k\" /></appSettings></configuration>");
            Write("config/transform.xml", "<configuration><appSettings><add key=\"a\" value=\"{{name}}\" /><add key=\"b\" value=\"{{server}}\" /></appSettings></configuration>");
            // This template lives in conf, whose name is a prefix of config; the first test
            // expects its value to stay out of config/web.config.
            Write("conf/transform.xml", "<configuration><appSettings><add key=\"c\" value=\"not mine\" /></appSettings></configuration>");
            // These are root-level parameters. server is set only here, while name is also set one
            // level down in config, where the tests expect the deeper value to win.
            Write("transformation.xml", Settings("<Parameter Key=\"server\" Value=\"db1\" /><Parameter Key=\"name\" Value=\"outer\" />"));
            Write("config/transformation.xml", Settings("<Parameter Key=\"name\" Value=\"inner\" />"));
            // plain has a source but no transform.xml, and a parameter file without a Parameters
            // element.
            Write("plain/web.config", "<configuration />");
            Write("plain/transformation.xml", "<TransformationConfiguration />");
            Directory.SetCurrentDirectory(_project);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_previousDirectory);
            Directory.Delete(_project, true);
        }

        private static string Settings(string parameters)
        {
            return "<TransformationConfiguration><Parameters>" + parameters + "</Parameters></TransformationConfiguration>";
        }

        private void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_project, path)));
            File.WriteAllText(Path.Combine(_project, path), text);
        }

        private TransformConfigTask Run(string source)
        {
            var task = new TransformConfigTask
            {
                BuildEngine = _engine,
                SourceFiles = new ITaskItem[] { new TaskItem(source) },
                Transformations = new ITaskItem[] { new TaskItem("config/transform.xml"), new TaskItem("conf/transform.xml") },
                DestinationFolder = "out"
            };
            Assert.True(task.Execute());
            return task;
        }

        [Fact]
        public void MergesTransformationOfItsFolderWithInnerOverridesWinning()
        {
            var task = Run("config/web.config");

            // The output keeps the source's relative folder under out, as the single output item.
            Assert.Equal(Path.Combine("out", "config", "web.config"), Assert.Single(task.Output).ItemSpec);
            string merged = File.ReadAllText("out/config/web.config");
            // a takes inner from config/transformation.xml over outer from the root file, and b
            // takes db1 from the root file. keep, absent from the template, survives from
            // web.config.
            Assert.Contains("key=\"a\" value=\"inner\"", merged);
            Assert.Contains("key=\"b\" value=\"db1\"", merged);
            Assert.Contains("key=\"keep\" value=\"k\"", merged);
            Assert.DoesNotContain("not mine", merged);
            // Overriding a root parameter is logged as a warning that names the source.
            Assert.Contains("Override found for config/web.config", _engine.Warnings);
        }

        [Fact]
        public void SettingsFileWithoutParametersReadsAsNoOverrides()
        {
            // The root parameter file is replaced with one lacking Parameters, and the run must
            // still succeed, write output and raise no warnings.
            File.WriteAllText("transformation.xml", "<TransformationConfiguration />");

            Run("plain/web.config");

            Assert.True(File.Exists("out/plain/web.config"));
            Assert.Empty(_engine.Warnings);
        }

        [Fact]
        public void RootedSourceIsWrittenUnderDestinationFolder()
        {
            // An absolute source path still lands at out/config/web.config, and the source file
            // must be left unchanged.
            string source = Path.Combine(_project, "config", "web.config");
            string original = File.ReadAllText(source);

            Run(source);

            Assert.Equal(original, File.ReadAllText(source));
            Assert.Contains("value=\"inner\"", File.ReadAllText("out/config/web.config"));
        }

        private class BuildEngine : IBuildEngine
        {
            /// <summary>
            /// Only warning messages are kept. Errors, messages and custom events are dropped, and
            /// nested builds report failure.
            /// </summary>
            public readonly List<string> Warnings = new List<string>();

            public void LogErrorEvent(BuildErrorEventArgs e)
            {
            }

            public void LogWarningEvent(BuildWarningEventArgs e)
            {
                Warnings.Add(e.Message);
            }

            public void LogMessageEvent(BuildMessageEventArgs e)
            {
            }

            public void LogCustomEvent(CustomBuildEventArgs e)
            {
            }

            public bool BuildProjectFile(string projectFileName, string[] targetNames, IDictionary globalProperties, IDictionary targetOutputs)
            {
                return false;
            }

            public bool ContinueOnError
            {
                get { return false; }
            }

            public int LineNumberOfTaskNode
            {
                get { return 0; }
            }

            public int ColumnNumberOfTaskNode
            {
                get { return 0; }
            }

            public string ProjectFileOfTaskNode
            {
                get { return string.Empty; }
            }
        }
    }
}
