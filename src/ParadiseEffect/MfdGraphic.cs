namespace ParadiseEffect
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Xml.Linq;
    using System.Xml;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// Represents one bitmap resource. The constructor converts every matching bitmap into
    /// bitmapData. mfdTableEntry holds the table entry once GenerateTableEntryMemoryStream has run.
    /// Instances sort by resourceId.
    /// </summary>
    public class MfdGraphic : IComparable<MfdGraphic>
    {
        private int resourceId;
        private int startRow;
        private int rowCount;
        private string filePrefix;
        private string directory;
        private int bitmapScreenCount;

        public MemoryStream bitmapData;
        public KeilMemoryStream mfdTableEntry;

        public MfdGraphic(XElement mfdGraphic)
        {
            XElement directoryElement;

            // Catch XML exceptions
            try
            {
                // Only XmlException is converted here. A missing element gives
                // NullReferenceException and non-numeric text gives FormatException; both pass
                // through unchanged.
                this.resourceId = int.Parse(mfdGraphic.Element("resourceId").Value);
                this.filePrefix = mfdGraphic.Element("filePrefix").Value;
                this.startRow = int.Parse(mfdGraphic.Element("startRow").Value);
                this.rowCount = int.Parse(mfdGraphic.Element("rowCount").Value);
            }
            catch (XmlException xmlex)
            {
                throw new ParadiseEffect.PluginException("Error in mfdGraphic XML format: " + xmlex.Message);
            }

            // directory is optional; an empty value means the process working directory.
            directoryElement = mfdGraphic.Elements("directory").FirstOrDefault();
            if (directoryElement != null)
            {
                this.directory = directoryElement.Value;
            }
            else
            {
                this.directory = string.Empty;
            }
            // Construction runs the external converter, so bitmaps and bmpconvert.exe must be
            // available when an instance is created.
            LoadBitmapData();
        }

        /// <summary>
        /// Sets the bitmap offset in the memory table, needs to be called by
        /// PluginBundle.WriteBinaryFile after memory structure is been processed and offsets
        /// calculated
        /// </summary>
        /// <param name="offset">The offset to the data from the start of the MFD section</param>
        public void SetBitmapMemoryOffset(int offset)
        {
            // GenerateTableEntryMemoryStream must have run first. The field is SHORT, so only the
            // low 16 bits of offset are kept.
            this.mfdTableEntry.Write("mrelMfdScreenDataOffset", offset);
        }

        /// <summary>
        /// Creates a Keil memory stream for the table entry for this graphic element
        /// </summary>
        /// <returns>The containing table entry</returns>
        public KeilMemoryStream GenerateTableEntryMemoryStream()
        {
            // Each call builds a new entry and discards any offset written earlier.
            this.mfdTableEntry = new KeilMemoryStream();
            this.InitKeilFormat();

            // Write whatever we know immediately
            this.mfdTableEntry.Write("startWord", 0x644D);
            // These are BYTE fields, so each value keeps only its low 8 bits.
            this.mfdTableEntry.Write("resourceId", this.resourceId);
            this.mfdTableEntry.Write("screenCount", this.bitmapScreenCount);
            this.mfdTableEntry.Write("startRow", this.startRow);
            this.mfdTableEntry.Write("rowCount", this.rowCount);

            return this.mfdTableEntry;
        }

        /// <summary>
        /// Finds the number of bitmaps in the specified directory, which are files with the
        /// specified filePrefix.
        /// </summary>
        private void CheckBitmapCount()
        {
            int imageCount;
            bool fileExists;

            // [filePrefix][##].bmp
            StringBuilder fileName = new StringBuilder(200);
            string bitmapDirectory;

            imageCount = 0;
            // Paths are relative to the process working directory.
            if (this.directory.Length > 0)
            {
                bitmapDirectory = "." + Path.DirectorySeparatorChar + this.directory;
                if (!Directory.Exists(bitmapDirectory))
                    throw new ParadiseEffect.PluginException("Bitmap directory '" + bitmapDirectory + "' doesn't exist.");
            }
            else
            {
                bitmapDirectory = "." + Path.DirectorySeparatorChar;
            }

            // Numbering must run without gaps from 00. With prefix00 and prefix02 present, the
            // count stops at 1.
            do
            {
                fileName.Length = 0;
                fileName.AppendFormat("{0}{3}{1}{2:D2}.bmp", bitmapDirectory, this.filePrefix, imageCount, Path.DirectorySeparatorChar);
                if (fileExists = File.Exists(fileName.ToString()))
                    imageCount++;
            } 
            while (fileExists);  // keep going until no more bitmaps are found.

            this.bitmapScreenCount = imageCount;
            // At this point fileName holds the first missing file, prefix00.bmp, which the message
            // reports.
            if (imageCount == 0)
                throw new ParadiseEffect.PluginException("No bitmap files found matching '" + fileName.ToString() + "'.");
        }
        
        /// <summary>
        /// Callout to bmpconvert to convert a bitmap into a binary file, and then append the
        /// binary file to this.bitmapData. Appends a numeric suffix to filePrefix
        /// </summary>
        private void LoadBitmapData()
        {
            int bitmapCount;
            StringBuilder commandArgs = new StringBuilder();
            StringBuilder fileNameBuilder = new StringBuilder();
            bitmapData = new MemoryStream();
            bitmapData.Seek(0, SeekOrigin.Begin);
            CheckBitmapCount();

            string imagePrefix;

            if (this.directory.Length > 0)
                imagePrefix = this.directory + Path.DirectorySeparatorChar;
            else
                imagePrefix = string.Empty;

            // Process each bitmap
            for (bitmapCount = 0; bitmapCount < bitmapScreenCount; bitmapCount++)
            {
                try
                {
                    commandArgs.Length = 0;

                    // Build the filename for this image
                    fileNameBuilder.Length = 0;
                    // The name has no extension at this point. .bmp is added for the input, and
                    // .bin for the converter output, which is expected beside the input.
                    fileNameBuilder.AppendFormat("{0}{1}{2:D2}", imagePrefix, this.filePrefix, bitmapCount);
                    
                    // Run bmpconvert.exe on file
                    // -a 32bit MFD (ASIC) format -b outputs floats in the same byte order as the bitmap
                    // -h hexidecimal values -r row count -s starting bitmap -i inputFile
                    commandArgs.AppendFormat("-a -b -h -r {0} -s {1} -i \"{2}.bmp\"", this.rowCount, this.startRow, fileNameBuilder.ToString().Replace("\"", string.Empty));

                    using Process programProcess = new Process();
                    programProcess.StartInfo.FileName = "bmpconvert.exe";
                    programProcess.StartInfo.Arguments = commandArgs.ToString();
                    programProcess.StartInfo.CreateNoWindow = true;
                    programProcess.Start();
                    // A run that ends within 10 seconds is accepted whatever its exit code; a
                    // missing output then surfaces when the .bin is opened.
                    bool exited = programProcess.WaitForExit(10000);    // Wait for exit 10 seconds, otherwise assume hung
                    if (!exited)
                    {
                        programProcess.Kill();
                        throw new ParadiseEffect.PluginException("bmpconvert failed.");
                    }
                    
                    // Open the resulting binary and load it into bitmapData
                    fileNameBuilder.Append(".bin");
                    using (FileStream binStream = File.Open(fileNameBuilder.ToString(), FileMode.Open, FileAccess.Read))
                    {
                        byte[] binData = new byte[binStream.Length];
                        ByteArray.ReadFromStream(binStream, binData);
                        // Outputs are appended in file-number order, so bitmapData holds the
                        // screens back to back.
                        bitmapData.Write(binData, 0, (int)binStream.Length);
                    }
                }
                catch (Exception e)
                {
                    // Every failure is rethrown as PluginException naming the file in progress,
                    // and the original exception type is not kept.
                    throw new ParadiseEffect.PluginException("Error processing bitmap file '" + fileNameBuilder.ToString() + "'. " + e.Message);
                }
            }
        }

        public int CompareTo(MfdGraphic graphicToCompare)
        {
            int result;

            // Orders ascending by resourceId; equal ids compare as 0.
            if (this.resourceId > graphicToCompare.resourceId)
            {
                result = 1;
            }
            else if (this.resourceId < graphicToCompare.resourceId)
            {
                result = -1;
            }
            else
            {
                result = 0;
            }

            return result;
        }

        private void InitKeilFormat()
        {
            // The field order sets the layout: startWord at 0, the four BYTE fields at 2 to 5 and
            // the screen data offset at 6, for 8 bytes in all.
            this.mfdTableEntry.AddField("startWord", KeilType.SHORT);
            this.mfdTableEntry.AddField("resourceId", KeilType.BYTE);
            this.mfdTableEntry.AddField("screenCount", KeilType.BYTE);
            this.mfdTableEntry.AddField("startRow", KeilType.BYTE);
            this.mfdTableEntry.AddField("rowCount", KeilType.BYTE);
            this.mfdTableEntry.AddField("mrelMfdScreenDataOffset", KeilType.SHORT);
        }
    }
}
