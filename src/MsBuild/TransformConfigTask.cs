/*
 * MSBuild task that, for each source XML file, gathers key/value overrides from transformation.xml
 * files in its folder and the folders above it. It then merges into the file every transform whose
 * folder contains the source file, and writes the result under DestinationFolder at the same
 * relative path. Execute drives the loop, GetConfigurationForFile builds the override map
 * recursively, and ApplyTransformation hands each transform to XmlMerger. XmlMerger edits the
 * loaded source document in place, so successive transforms stack. The written files are returned
 * through Output, one item per source file in SourceFiles order.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using TorviVia.Xml;

namespace TorviVia.MsBuild
{
    public class TransformConfigTask : Microsoft.Build.Utilities.Task
    {
        [Required]
        public ITaskItem[] SourceFiles { get; set; }
        [Required]
        public ITaskItem[] Transformations { get; set; }
        [Required]
        public string DestinationFolder { get; set; }

        [Output]
        public ITaskItem[] Output { get; set; }

        TransformationConfiguration Configuration;
       
        public override bool Execute()
        {
            IList<ITaskItem> result = new List<ITaskItem>();
            foreach (var sourceFile in SourceFiles)
            {
                Log.LogMessage(MessageImportance.Normal, "Processing {0}", sourceFile.ItemSpec);
                
                // A relative directory; it drives both the override lookup and the output
                // subfolder. A rooted one is taken relative to the project folder (else to its
                // root), so that the output lands under DestinationFolder.
                var fileDirectory = Path.GetDirectoryName(sourceFile.ItemSpec);
                var fileName = Path.GetFileName(sourceFile.ItemSpec);
                if (Path.IsPathRooted(fileDirectory))
                {
                    var projectDirectory = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar;
                    // The separator appended before StartsWith stops a folder like C:\projX from
                    // matching C:\proj\, and lets the project folder itself match.
                    // Substring(Length - 1) keeps the leading separator, which the Trim then
                    // removes. With current directory C:\proj and source
                    // C:\proj\cfg\web\app.config this yields cfg\web, and the project folder
                    // itself yields an empty string.
                    fileDirectory = (fileDirectory + Path.DirectorySeparatorChar).StartsWith(projectDirectory)
                        ? fileDirectory.Substring(projectDirectory.Length - 1) : fileDirectory.Substring(Path.GetPathRoot(fileDirectory).Length);
                    fileDirectory = fileDirectory.Trim(Path.DirectorySeparatorChar);
                }

                // Empty when no settings were found.
                var overrides = this.GetConfigurationForFile(fileDirectory);
                if (overrides.Count > 0)
                {
                    Log.LogWarning("Override found for {0}", sourceFile.ItemSpec);
                    foreach (var o in overrides)
                    {
                        Log.LogMessage("{0} => {1}", o.Key, o.Value);
                    }
                }

                var sourceDoc = new XmlDocument();
                // Whitespace is kept as separate nodes, which XmlMerger passes over because they
                // are not Text nodes.
                sourceDoc.PreserveWhitespace = true;
                sourceDoc.Load(sourceFile.ItemSpec);

                var sourceDirectory = Path.GetDirectoryName(Path.GetFullPath(sourceFile.ItemSpec)) + Path.DirectorySeparatorChar;
                foreach (var transformation in Transformations)
                {
                    var transformationDirectory = Path.GetDirectoryName(Path.GetFullPath(transformation.ItemSpec)) + Path.DirectorySeparatorChar;
                    // Whole folder names: a transform applies to files in its folder and below,
                    // and transforms apply in item order, later ones winning.
                    if (sourceDirectory.StartsWith(transformationDirectory))
                    {
                        Log.LogMessage(MessageImportance.Normal, "Applying {0}", transformation.ItemSpec);
                        // Each call edits sourceDoc itself, so a later transform sees, and can
                        // overwrite, what an earlier one added.
                        this.ApplyTransformation(sourceDoc, transformation.ItemSpec, overrides);
                    }
                }

                // Output mirrors the relative folder worked out above, e.g.
                // DestinationFolder\cfg\web\app.config; CreateDirectory also makes any missing
                // parent folders.
                var destDirectory = Path.Combine(this.DestinationFolder, fileDirectory);
                if (!Directory.Exists(destDirectory))
                    Directory.CreateDirectory(destDirectory);

                var destFile = Path.Combine(destDirectory, fileName);

                this.Log.LogMessage(MessageImportance.Normal, "Writing to {0}", destFile);
                // Re-indents with four spaces and normalizes line breaks inside text to
                // Environment.NewLine.
                var outputFileSettings = new XmlWriterSettings()
                {
                    Indent = true,
                    IndentChars = "    ",
                    NewLineChars = Environment.NewLine,
                    NewLineHandling = NewLineHandling.Replace
                };
                using(var outputFileWriter = XmlWriter.Create(destFile, outputFileSettings))
                    sourceDoc.Save(outputFileWriter);

                var newTaskItem = new TaskItem(destFile);
                result.Add(newTaskItem);
            }
            this.Output = result.ToArray();
            return true;
        }

        /// <summary>
        /// A fresh transform document is loaded for every source file. Only the children of its
        /// root element are merged, so the transform's root name and attributes are never matched
        /// against or copied onto the source root.
        /// </summary>
        private void ApplyTransformation(XmlDocument sourceDoc, string transformationFile, Dictionary<string, string> overrides)
        {
            XmlDocument transformDoc = new XmlDocument();
            transformDoc.PreserveWhitespace = true;
            transformDoc.Load(transformationFile);
            XmlMerger merger = new XmlMerger(sourceDoc.DocumentElement);
            merger.ApplyMerge(transformDoc.DocumentElement, overrides);
        }

        /// <summary>
        /// Recurses up the relative folder path before reading the folder's own transformation.xml.
        /// For cfg\web the files read are transformation.xml, then cfg\transformation.xml, then
        /// cfg\web\transformation.xml, all resolved against the current directory. Because later
        /// writes to a key overwrite earlier ones, the deepest folder wins.
        /// </summary>
        private Dictionary<string, string> GetConfigurationForFile(string folder)
        {
            var result = new Dictionary<string, string>();
            if (!String.IsNullOrEmpty(folder))
            {
                // Search overrides from outside in (e.g. source then dest then project) 
                var up = Path.GetDirectoryName(folder);
                result = GetConfigurationForFile(up);
            }
            var overrideFileName = Path.Combine(folder, @"transformation.xml");
            Log.LogMessage("Looking for {0}", overrideFileName);
            if (!String.IsNullOrEmpty(overrideFileName) && File.Exists(overrideFileName))
            {
                using (var fileStream = File.OpenRead(overrideFileName))
                {
                    var configSerializer = new XmlSerializer(typeof(TransformationConfiguration));
                    var settings = (TransformationConfiguration)configSerializer.Deserialize(fileStream);
                    // A settings file without Parameter entries reads as no overrides.
                    foreach (var param in settings.Parameters ?? new List<TransformationConfiguration.ParameterEntry>())
                    {
                        // Duplicate keys within one file also resolve to the last entry.
                        result[param.Key] = param.Value;
                    }
                }
            }
            return result;
        }
    }
}
