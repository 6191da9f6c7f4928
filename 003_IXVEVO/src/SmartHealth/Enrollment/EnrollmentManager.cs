/*
 * Reads, parses and encrypts the enrollment config JSON kept in a fixed folder under the common
 * application data directory. ReadEnrollConfig is the only file reader: it returns decrypted text
 * by default, or raw text on request. The CPIN and server getters parse its output to pull
 * enroll_config.pin and enroll_config.server. EncryptEnrollConfigFile reads the raw text and
 * writes it back encrypted, while GenerateDiscoveryEndpointFromUrl maps a server URL to a
 * discovery base server by substring. Each static method logs and swallows its own exceptions.
 */
using IXVEVO.SmartHealth.CustomExceptions;
using IXVEVO.SmartHealthLib.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using IXVEVO.SmartHealthLib;

namespace IXVEVO.SmartHealth.Enrollment
{
    /// <summary>
    /// Typed model of the whole file, which has an enroll_config object at its root.
    /// </summary>
    class EnrollmentDataClass
    {
        [JsonProperty("enroll_config")]
        public EnrollConfig EnrollConfig { get; set; }
    }

    /// <summary>
    /// Fields inside enroll_config; the getters below read pin and server through JObject rather
    /// than through this class.
    /// </summary>
    class EnrollConfig
    {
        [JsonProperty("agree_to_be_managed")]
        public bool AgreeToBeManaged { get; set; }

        [JsonProperty("enrollment_type")]
        public string EnrollmentType { get; set; }

        [JsonProperty("pin")]
        public string Pin { get; set; }

        [JsonProperty("server")]
        public string Server { get; set; }
    } 

    class EnrollmentManager
    {
        // enrollment type key
        private const string sEnrollmentTypePin = "pin";
        // production server URL
        private const string sProdServerURL = "https://www.fleetportal.example";
        // base enrollment config folder path
        private const string _EnrollmentConfigFolderPath = @"\IXVEVO\IXVEVO TechPulse SmartHealth\";
        
        /// <summary>
        /// EnrollmentConfigFolderPath
        /// </summary>
        public static string EnrollmentConfigFolderPath
        {
            // Rebuilds the path on every read and creates the folder if it is absent, so even
            // checks such as EnrollConfigExist create the directory as a side effect. A failure to
            // create the folder throws out of the getter. The relative part starts and ends with a
            // backslash, so plain concatenation yields a folder path ready for the file name.
            get
            {
                // enrollment folder path
                String strFolderPath = String.Format(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + _EnrollmentConfigFolderPath);
                // if does not exist create directory
                if (!FileManager.DirectoryExist(strFolderPath)) 
                {
                    FileManager.CreateDirectory(strFolderPath);
                }

                return strFolderPath;
            }
        } 
        
        /// <summary>
        /// Json enrollment file name
        /// </summary>
        public static string _EnrollmentConfigFileName = "enroll_config.json";
        
        /// <summary>
        /// EnrollmentConfigFilePath
        /// </summary>
        public static string EnrollmentConfigFilePath
        {
            // Appends the file name to the folder path, and reading the folder path also ensures
            // the folder exists.
            get
            {
                // return enrollment file path
                return String.Format(EnrollmentConfigFolderPath + _EnrollmentConfigFileName);
            }
        }

        /// <summary>
        ///  CPIN
        /// </summary>
        private string sCPIN = string.Empty;

        /// <summary>
        /// Server URL
        /// </summary>
        private string sServerURL = string.Empty;
        /// <summary>
        /// Constructor
        /// </summary>
        public EnrollmentManager() { }

        /// <summary>
        /// ReadEnrollConfig
        /// </summary>
        /// <param name="bReadEncrypted"></param>
        /// <returns>string</returns>
        public static string ReadEnrollConfig(bool bReadEncrypted = true)
        {
            string strDecryptedData = string.Empty;
            string strFileData = string.Empty;

            try
            {
                strFileData = File.ReadAllText(EnrollmentConfigFilePath);
                // Raw mode lets EncryptEnrollConfigFile read the plain text before encrypting it.
                if (!bReadEncrypted)
                {
                    return strFileData;
                }

                strDecryptedData = CryptoUtils.DecryptString(strFileData);
            }
            catch (Exception e)
            {
                // If the file was read but decryption threw, the raw text is returned, so a file
                // not yet encrypted still reads. A missing file leaves both strings empty, and the
                // method returns "".
                if (String.IsNullOrEmpty(strDecryptedData) && !String.IsNullOrEmpty(strFileData))
                {
                    strDecryptedData = strFileData;
                }
                LogWrapper.WriteLog("Error ocuured while reading enrollment configuration, " + e.Message);
            }

            return strDecryptedData;
        }
    
        /// <summary>
        /// EnrollConfigExist
        /// </summary>
        /// <returns>bool</returns>
        public static bool EnrollConfigExist()
        {
            // File.Exists returns false rather than throwing for a bad or inaccessible path. The
            // catch covers a failing folder getter, which also yields false.
            bool bEnrollConfigExists = false;

            try
            {
                if(File.Exists(EnrollmentConfigFilePath))
                {
                    bEnrollConfigExists = true;
                }
            }
            catch (Exception e)
            {
                LogWrapper.WriteLog("Exception ocuured in EnrollConfigExist, Exception:, " + e.Message);
            }
            return bEnrollConfigExists;
        }

        public static string GetCpinFromEnrollConfig(bool bReadEncrypted = true)
        {
            string strCpin = "";
            try
            {
                // Defaults to decrypted reading; passing false parses the file as it is stored.
                string strFileContent = ReadEnrollConfig(bReadEncrypted);
                
                if (String.IsNullOrEmpty(strFileContent))
                {
                    LogWrapper.WriteLog("Found empty Enroll config");                   
                    return strCpin;
                }
                // If enroll_config is missing, the indexer returns null and the next index throws,
                // so "" is returned. If enroll_config has no pin, the null token converts to null
                // and null is returned. A JSON syntax error is caught and also gives "".
                JObject              joEnrollConfigFile   = JObject.Parse(strFileContent);
                // for CPIN -> consent pin
                strCpin             = (string)joEnrollConfigFile["enroll_config"][EnrollmentManager.sEnrollmentTypePin];                
            }
            catch (Exception e)
            {
                LogWrapper.WriteLog("Exception ocuured in GetCpinFromEnrollCnfig, Exception:, " + e.Message);
            }
            return strCpin;
        }

        /// <summary>
        /// GetUrlFromEnrollConfig
        /// </summary>
        /// <returns>String</returns>
        public static string GetUrlFromEnrollConfig()
        {
            string strSmartHealthURL = "";
            try
            {
                string strFileContent = ReadEnrollConfig();
                if (String.IsNullOrEmpty(strFileContent))
                {
                    LogWrapper.WriteLog("Found Empty UrL from Enroll config");
                    return strSmartHealthURL;
                }
                // Same lookup as the CPIN getter but for server, always using decrypted reading
                // with its raw fallback.
                JObject jObject = JObject.Parse(strFileContent);
                strSmartHealthURL = (string)jObject["enroll_config"]["server"];

            }
            catch (Exception e)
            {
                LogWrapper.WriteLog("Exception ocuured in GetUrlFromEnrollCnfig, Exception:, " + e.Message);
            }
            return strSmartHealthURL;
        }

        /// <summary>
        /// GenerateDiscoveryEndpointFromUrl
        /// </summary>
        /// <returns>String</returns>
        public static string GenerateDiscoveryEndpointFromUrl(string strUrl)
        {
            if(String.IsNullOrEmpty(strUrl))
            {
                return String.Empty;
            }
            try
            {
                // The branches are tested in order with case-sensitive Contains, so dev markers
                // win over staging and production. A URL containing "eudevms" returns
                // DEV_BASE_SERVER, one containing "usstagingms" returns STAGING_BASE_SERVER, and
                // upper-case "USDEV" matches none of them. A URL that matches no branch falls
                // through to "".
                if (strUrl.Contains("usdevms") || strUrl.Contains("eudevms") ||
                    strUrl.Contains("usdev") || strUrl.Contains("eudev") ||
                    strUrl.Contains("uspentestms"))
                {
                    return DeviceULRCheck.DEV_BASE_SERVER;
                }
                else if (strUrl.Contains("usstagingms") || strUrl.Contains("eustagingms") ||
                         strUrl.Contains("usstaging") || strUrl.Contains("eustaging"))
                {
                    return DeviceULRCheck.STAGING_BASE_SERVER;
                }
                else if (strUrl.Contains("eu.fleetportal.example") || strUrl.Contains("fleetportal.example") ||
                         strUrl.Contains("usstaging") || strUrl.Contains("usstaging"))
                {
                    return DeviceULRCheck.PRODUCTION_BASE_SERVER;
                }
            }
            catch (Exception e)
            {
                LogWrapper.WriteLog("Exception ocuured in GenerateDiscoveryEndpointFromUrl, Exception:, " + e.Message);
            }
            return String.Empty;
        }

        /// <summary>
        /// Encrypt the json file content
        /// </summary>
        /// <returns>String</returns>
        public static bool EncryptEnrollConfigFile()
        {
            bool bEncryptionSucessful = true;
            try
            {
                // Reads without decrypting, and the content is encrypted exactly as read, so the
                // method expects the file to still be plain text.
                string strFileContent = ReadEnrollConfig(false);

                if (String.IsNullOrEmpty(strFileContent))
                {
                    LogWrapper.WriteLog("EncryptEnrollConfigFile::Error Reading enroll config file");
                    return false;
                }

                //Encrypt the contents
                string strEncryptedData = CryptoUtils.EncryptString(strFileContent);

                //Overwrite the file with encrypted contents
                File.WriteAllText(EnrollmentConfigFilePath, strEncryptedData);
            }
            catch (Exception e)
            {
                // A failure in reading, encrypting or writing is logged and reported as false.
                LogWrapper.WriteLog("Exception ocuured in EncryptEnrollConfigFile, Exception:, " + e.Message);
                bEncryptionSucessful = false;
            }
            return bEncryptionSucessful;
        }       
    }
}
