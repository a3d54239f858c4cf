/*
 * Installs drivers from every INF file in the working directory onto a parent device, named by the
 * sole command-line argument, and then onto child devices listed in an XML config in the same
 * folder. Main checks the config and arguments, reads shared flags, and tries each INF on the
 * parent; a missing parent or an unrecognized failure ends the run with a nonzero code. Each
 * configured child then gets every INF, and a missing device only skips that child.
 * SetupAPIFunctions raises exceptions whose messages Main matches by exact text.
 */
using System;
using System.IO;
using System.Xml;

namespace WUDriverInstallWrapper
{
    class Program
    {
        /// <summary>
        /// Relative path, so it resolves against the current working directory, the same folder the
        /// INF files are searched in.
        /// </summary>
        private static string _ConfigXMLPath = ".\\WUDriverInstallWrapper.xml";
        /// <summary>
        /// Exit codes returned by Main; zero means every parent attempt either succeeded or was
        /// skipped as not applicable.
        /// </summary>
        private static int _ERROR_UNABLE_TO_FIND_CONFIG_XML = 1000;
        private static int _ERROR_BAD_COMMAND_LINE_PARAMETER = 1001;
        private static int _ERROR_UNABLE_TO_LOAD_CONFIG_XML = 1002;
        private static int _ERROR_PARENT_HARDWAREID_DOES_NOT_EXIST = 1003;
        private static int _ERROR_UNABLE_TO_UPDATE_PARENT_DEVICE = 1004;

        static int Main(string[] args)
        {
            //Check if Config XML exists
            if (File.Exists(_ConfigXMLPath) == false)
            {
                // The config check comes before the argument check, so a missing config is
                // reported as 1000 even when the arguments are also wrong.
                Console.WriteLine("Error: Unable to find " + _ConfigXMLPath);
                return _ERROR_UNABLE_TO_FIND_CONFIG_XML;
            }

            //Check if commandline is OK
            if (CheckCommandLine(args) == false)
            {
                Console.WriteLine("Error: Bad command line parameter");
                return _ERROR_BAD_COMMAND_LINE_PARAMETER;
            }

            XmlDocument configXML;

            try
            {
                //Load Config
                configXML = new XmlDocument();
                configXML.Load(_ConfigXMLPath);
            }
            catch
            {
                Console.WriteLine("Error: Unable to load " + _ConfigXMLPath);
                return _ERROR_UNABLE_TO_LOAD_CONFIG_XML;
            }


            string ParentHardwareID = args[0];
            SetupAPIFunctions.INSTALLFLAG CommonInstallFlags = SetupAPIFunctions.INSTALLFLAG.NONE;
            XmlElement XMLCommonInstallFlags;

            //Read Install Flags
            XMLCommonInstallFlags = (XmlElement)configXML.SelectSingleNode("Root/Common/ParentDeviceInstallFlags");
            uint parsedCommonInstallFlags;
            // TryParse uses default integer parsing, so the text must be decimal; a hex value such
            // as 0x4 fails and the flags stay NONE, as they do when the element is missing.
            if (XMLCommonInstallFlags != null && UInt32.TryParse(XMLCommonInstallFlags.InnerText.Trim(), out parsedCommonInstallFlags))
                CommonInstallFlags = (SetupAPIFunctions.INSTALLFLAG)parsedCommonInstallFlags;

            //Update Parent
            foreach (string FileToInstall in Directory.GetFiles(".\\", "*.inf"))
            {
                // Not-applicable and file-not-found results just move on to the next INF, so each
                // INF gets a try against the parent.
                try
                {
                    Console.WriteLine("Attempting to Update " + ParentHardwareID + " with file " + FileToInstall);
                    SetupAPIFunctions.UpdateDriverForPlugAndPlayDevices(ParentHardwareID, FileToInstall, CommonInstallFlags);
                }
                catch (Exception e)
                {
                    if (e.Message == "ERROR_FILE_NOT_FOUND")
                    {
                        Console.WriteLine("\tCouldn't find INF file");
                        continue;
                    }

                    if (e.Message == "ERROR_NO_MORE_ITEMS")
                    {
                        Console.WriteLine("\tINF does not apply to driver");
                        continue;
                    }

                    if (e.Message == "ERROR_NO_SUCH_DEVINST")
                    {
                        //No Parent Device installed
                        Console.WriteLine("Error:  " + e.Message);
                        return _ERROR_PARENT_HARDWAREID_DOES_NOT_EXIST;
                    }

                    //Unknown Error
                    Console.WriteLine("Error:  " + e.Message);
                    // This path also catches the library-load and export-lookup failures thrown by
                    // SetupAPIFunctions, since their messages match none of the names above.
                    return _ERROR_UNABLE_TO_UPDATE_PARENT_DEVICE;
                }
            }


            //Update Child
            foreach (XmlElement XMLChildDevice
                    in configXML.SelectNodes("Root/ChildDevices/Device"))
            {
                foreach (string FileToInstall in Directory.GetFiles(".\\", "*.inf"))
                {
                    //Get Flags: a missing or non-numeric attribute leaves them at NONE
                    uint parsedChildFlags;
                    UInt32.TryParse(XMLChildDevice.GetAttribute("Flags"), out parsedChildFlags);
                    SetupAPIFunctions.INSTALLFLAG childFlags = (SetupAPIFunctions.INSTALLFLAG)parsedChildFlags;


                    Console.WriteLine("Attempting to Update " + XMLChildDevice.GetAttribute("HardwareID") + 
                                        " with file " + FileToInstall);
                    try
                    {
                        SetupAPIFunctions.UpdateDriverForPlugAndPlayDevices(XMLChildDevice.GetAttribute("HardwareID"), FileToInstall, childFlags);
                    }
                    catch (Exception e)
                    {
                        if (e.Message == "ERROR_FILE_NOT_FOUND")
                        {
                            Console.WriteLine("\tCouldn't find INF file");
                            continue;
                        }

                        if (e.Message == "ERROR_NO_MORE_ITEMS")
                        {
                            Console.WriteLine("\tINF does not apply to driver");
                            continue;
                        }

                        // Unlike the parent loop, a missing child device ends only this device's
                        // INF loop via break; any error not matched here is dropped without output
                        // and the next INF is tried.
                        if (e.Message == "ERROR_NO_SUCH_DEVINST")
                        {
                            //Device is not installed.  Move on to the next device.
                            Console.WriteLine("\tHardwareID " + XMLChildDevice.GetAttribute("HardwareID") +
                                                " is not available on system");
                            break;
                        }
                    }
                }
            }

            // Reached even when child updates failed, since child errors never change the exit
            // code.
            return 0;
        }


        /// <summary>
        /// Accepts exactly one argument, the parent hardware ID; its content is not checked.
        /// </summary>
        private static bool CheckCommandLine(string[] args)
        {
            //Make sure we have 1 param
            if (args.Length != 1)
                return false;

            //All Else is Fine
            return true;
        }
    }
}
