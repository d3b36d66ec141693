using System;
using System.IO;
using System.Xml.Serialization;
using XMLManager;

namespace DistributionServer
{
    public static class Program
    {
        /// <summary>
        /// SysazoDDC.exe &lt;profile.xml&gt; [profileId]: scans the profile's shares; Ctrl+C stops the scan.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: SysazoDDC.exe <profile.xml> [profileId]");
                return 2;
            }
            Profile ObjProfile;
            using (FileStream ObjFile = File.OpenRead(args[0]))
            {
                ObjProfile = (Profile)new XmlSerializer(typeof(Profile)).Deserialize(ObjFile);
            }
            DistributedClassification ObjClassification = new DistributedClassification();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                ObjClassification.StopDistributedClassification();
            };
            bool bFinished = ObjClassification.StartDistributedServer(ObjProfile, args.Length > 1 ? int.Parse(args[1]) : ObjProfile.ProfileID);
            Console.WriteLine("Finished : " + bFinished + (string.IsNullOrEmpty(ObjClassification.ErrorString) ? "" : "  " + ObjClassification.ErrorString));
            return bFinished ? 0 : 1;
        }
    }
}
