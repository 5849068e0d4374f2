/*
 * Prompts for a device address, downloads its XML channel lineup over HTTP, and writes one .hdrun
 * file per channel into a freshly emptied "channels" folder. menu drives the flow: it fills the
 * shared getURL from the template before getXML reads it. Each Program node's GuideNumber and
 * GuideName name the file, and the file holds the entered address and guide number joined by a
 * colon.
 */
namespace Channel_Generator
{
    using System;
    using System.IO;
    using System.Net;
    using System.Xml;

    class Program
    {
        static string urlTemplate = "http://IP_ADDR/lineup.xml";
        /// <summary>
        /// Set by menu before each fetch; getXML reads it instead of taking a parameter.
        /// </summary>
        static string getURL = "http://IP_ADDR/lineup.xml";
        static string xml = string.Empty;
        static void Main(string[] args)
        {
            menu();
        }
        static void menu() {
            // Setup Environment
            if (Directory.Exists("channels")) {
                // Recreating the folder removes files left from an earlier run, so the output
                // matches only the current lineup.
                Directory.Delete("channels", true);
                Directory.CreateDirectory("channels");
            }
            else {
                Directory.CreateDirectory("channels");
            }
            
            // Ask user for input
            Console.WriteLine("Enter the IP Address of your HDHomeRun and press enter to continue:");
            string IP_Addr = Console.ReadLine();
            getURL = urlTemplate.Replace("IP_ADDR", IP_Addr);

            // Pull XML from HDHomeRun server
            xml = getXML();
            if (string.IsNullOrEmpty(xml)) {
                // Reached after a failed fetch, once the nested menu call started by getXML has
                // finished.
                return;
            }

            // Parse Data
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(xml);
            XmlNodeList xNodeList = xDoc.SelectNodes("//Program");
            foreach (XmlNode x in xNodeList) {
                string program_number = x["GuideNumber"].InnerText;
                string program_name = x["GuideName"].InnerText;

                // Write Channels
                try {
                    Console.WriteLine("({0}) - {1}", program_number, program_name);
                    string channelsDir = Path.GetFullPath("channels") + Path.DirectorySeparatorChar;
                    // Colons are stripped. For example, GuideNumber 5.1 with GuideName ABC gives
                    // channels/(5.1) - ABC.hdrun, containing the entered address followed by
                    // ":5.1".
                    string channelFile = Path.GetFullPath(string.Format("channels/({0}) - {1}.hdrun", program_number, program_name).Replace(":",""));
                    // A name that resolves outside the channels folder throws. The catch below
                    // prints the message and moves on to the next channel.
                    if (!channelFile.StartsWith(channelsDir, StringComparison.OrdinalIgnoreCase)) {
                        throw new IOException(string.Format("Channel file name is not valid: ({0}) - {1}", program_number, program_name));
                    }
                    TextWriter tw = new StreamWriter(channelFile);
                    tw.WriteLine(IP_Addr + ":" + program_number);
                    tw.Close();
                }
                catch (Exception e) {
                    Console.WriteLine(e.Message);
                }
            }
            Console.WriteLine("Done... Press any key to exit");
            Console.ReadKey();
        }
        static string getXML() {
            string value = string.Empty;
            WebClient wc = new WebClient();
            WebRequest wr = WebRequest.Create(getURL);
            wr.Timeout = 3000;
            try
            {
                WebResponse response = wr.GetResponse();
                Stream dataStream = response.GetResponseStream();
                using (StreamReader reader = new StreamReader(dataStream))
                {
                    value = reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Unable to connect to HDHOMERUN - Please verify connectivity and try again");
                // This re-prompts and reruns the whole process, including clearing the folder.
                // Afterwards this method still returns an empty string.
                menu();
            }
            return value;
        }
    }
}
