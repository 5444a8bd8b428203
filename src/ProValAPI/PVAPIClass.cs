using System;
using System.Runtime.InteropServices;

namespace ProValAPI
{
    /// <summary>
    /// The ProgId and Guid are what COM clients use to find this class, so changing either breaks
    /// existing registrations and callers.
    /// </summary>
    [ProgId("PVAPI32")]
    [Guid("522A6459-5AF5-4A2B-892F-9F4CD79BBD7C")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]

    public class PVAPI32 : PVAPI
    {

    }

    class LogEvent
    {
        private static String FOLDER;   // Folder for Log

        public static void Log(String logText)
        {
            // The folder path is built and created before it is shared, so no call sees it half
            // built; later calls reuse it.
            if(FOLDER==null)
            {
                var folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                folder += @"\WinTech\PVAPI\Log\";
                System.IO.Directory.CreateDirectory(folder);
                FOLDER = folder;
            }
            var stamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            var fileName = DateTime.Today.ToString("yyyyMMdd");

            // Append mode adds to the day's file, and the writer is disposed after each line so
            // the file is not held open between calls.
            using (System.IO.StreamWriter file = new System.IO.StreamWriter(FOLDER + @"log_" + fileName + @".txt", true))
            {
                file.WriteLine(stamp + ":  " + logText);
            }
        }
    }
}
