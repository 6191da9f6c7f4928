/*
 * Looks up an installed Windows Installer product's code from its upgrade code, and rewrites a
 * product code into a reversed form. In that form the first three groups are reversed and the last
 * two groups are swapped in pairs. GetProductcodeFromUpgradecode retries the native lookup with a
 * ten-second pause between attempts. GetReversedProductCode splits a braced GUID into five groups,
 * which GetReverseListProdCode and AlternateReverseString reassemble.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IXVEVO.Watcher.Util
{
    class MSIProductCode
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MSIProductCode));
        public string GetProductcodeFromUpgradecode(string upgradeCode)
        {
            return GetProductcodeFromUpgradecode(upgradeCode, 1);
        }
        /// <summary>
        /// Returns an empty string when no attempt finds a code. An exception in one attempt is
        /// logged and the loop moves on to the next attempt.
        /// </summary>
        public string GetProductcodeFromUpgradecode(string upgradeCode, int retryCount = 1)
        {
            StringBuilder productCode = null;
            for (; 0 < retryCount; retryCount--)
            {
                try
                {
                    // 39 characters hold a 38-character braced GUID plus the terminating null
                    // written by the native call.
                    productCode = new StringBuilder(39);
                    int result = NativeMethods.MsiEnumRelatedProducts(upgradeCode, 0, 0, productCode);
                    LOG.Info(string.Format("MsiEnumRelatedProducts result :: [{0}]", result));

                    // Success is judged by whether text came back, not by the result code, which
                    // is only logged.
                    if (!string.IsNullOrWhiteSpace(Convert.ToString(productCode)))
                    {
                        LOG.Info(string.Format(" ProductCode [{0}], UpgradeCode [{1}]", productCode, upgradeCode));
                        break;
                    }
                    else if (retryCount > 0)
                    {
                        LOG.Info("Unable to fetch ProductCode for UpgradeCode [" + upgradeCode + "]");
                        LOG.Info("Retry again..!!");
                        Task.Delay(TimeSpan.FromSeconds(10)).Wait();
                    }
                    else
                    {
                        LOG.Info("Unable to fetch ProductCode for UpgradeCode [" + upgradeCode + "]. Exit..");
                    }
                }

                catch (Exception ex)
                {
                    LOG.Error("Exception while getting product code from upgrade code: " + ex.Message);
                }
            }

            return Convert.ToString(productCode);
        }

        /// <summary>
        /// This function changes the position of the digits in the Actual product code 
        /// to get reveresed product code - based on MSI product code reversing logic
        /// Logic: the first three groups are reversed, in the last two groups
        /// each pair of characters is swapped.
        /// </summary>
        /// <param name="productCode"></param>
        /// <returns></returns>
        public string GetReversedProductCode(string productCode)
        {
            // Expects the 38-character braced form. Characters 1 to 8, 10 to 13, 15 to 18, 20 to
            // 23 and 25 to 36 are the five groups, skipping the brace and the hyphens; a shorter
            // string makes Substring throw.
            if (string.IsNullOrWhiteSpace(productCode)) return string.Empty;
            List<string> lstProdCodes = new List<string>();
            lstProdCodes.Add(productCode.Substring(1, 8));
            lstProdCodes.Add(productCode.Substring(10, 4));
            lstProdCodes.Add(productCode.Substring(15, 4));
            lstProdCodes.Add(productCode.Substring(20, 4));
            lstProdCodes.Add(productCode.Substring(25, 12));
            // Example: {12345678-ABCD-EF01-2345-6789ABCDEF01} gives 87654321, DCBA, 10FE, 3254 and
            // 7698BADCFE10, joined with no braces or hyphens into 32 characters.
            return GetReverseListProdCode(ref lstProdCodes);
        }

        private string GetReverseListProdCode(ref List<string> source)
        {
            if (source == null)
                source = new List<string>();
            string reversedProdCode = string.Empty;
            for (int i = 0; i < 3; i++)
            {
                char[] charArray = source.ElementAt(i).ToCharArray();
                Array.Reverse(charArray);
                reversedProdCode += new string(charArray);
            }
            reversedProdCode += AlternateReverseString(source.ElementAt(3));
            reversedProdCode += AlternateReverseString(source.ElementAt(4));
            return reversedProdCode;
        }

        /// <summary>
        /// Swaps each pair of characters, so "2345" becomes "3254". The length must be even, which
        /// holds for the 4- and 12-character groups passed here.
        /// </summary>
        private string AlternateReverseString(string str)
        {
            string reverseString = string.Empty;
            int len = str.Length;
            for (int i = 0; i < len; i++)
            {
                char x = str.ElementAt(i);
                char y = str.ElementAt(i + 1);
                i++;
                reverseString += y.ToString();
                reverseString += x.ToString();
            }
            return reverseString;
        }
    }
}
