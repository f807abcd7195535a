/*
 * Reads the system family and baseboard product from the WMI class MS_SystemInformation in
 * root\wmi and normalizes the family into a product line. On success it stores the upper-cased
 * product line and the baseboard string in the two properties. The properties stay unset when the
 * method returns false, so callers should read them only after a true result.
 */
using System;
using System.Management;

namespace ACLMInstaller
{
    class SystemSettings
    {
        internal string ProductLine { get; set;}
        internal string SysId { get; set; }
        

        /// <summary>
        /// GetWMIProperties - retrieve WMI server settings
        /// </summary>
        /// <returns></returns>
        internal bool GetWMIProperties()
        {
            LogUtil.LogMsg("Retreiving Product Line/SysId from WMI");
            // Kept when the query returns no rows, and the baseboard value then stays empty.
            string strTempProdLine = "103C_5335KV";
            string strTempSysID = string.Empty;
            try
            {
                string strWMIquery = "Select SystemFamily,BaseBoardProduct from MS_SystemInformation";
                using (ManagementObjectSearcher oWMIquery = new ManagementObjectSearcher("root\\wmi", strWMIquery))
                {
                    // With several rows, the last row's values win.
                    foreach (ManagementObject item in oWMIquery.Get())
                    {
                        // A null SystemFamily makes the Length check below throw, and the method
                        // returns false.
                        strTempProdLine = (string)item["SystemFamily"];
                        strTempSysID = (string)item["BaseBoardProduct"];
                    }
                    // Only the first 11 characters are compared. For example, a 15-character
                    // family keeps just its first 11.
                    if (strTempProdLine.Length > 11)
                    {
                        strTempProdLine = strTempProdLine.Substring(0, 11);
                    }
                }
                //if get CH & BZ value which is unsupported, just set the default internal system id value
                if (!String.IsNullOrEmpty(strTempProdLine) && 
                    (String.Compare(strTempProdLine, "103C_53307F", true) != 0 &&  //Z2 G8
                     String.Compare(strTempProdLine, "103C_53316J", true) != 0 &&  //Z440 
                     String.Compare(strTempProdLine, "103C_5336AN", true) != 0 &&  //Z420
                     String.Compare(strTempProdLine, "103C_5335KV", true) != 0)     //Z210
                   )
                {
                    strTempProdLine = "103C_5335KV";
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogErr("Error retreiving Product Line/SysId from WMI: " + ex.Message);
                return false;
            }

            LogUtil.LogMsg("Sucessfully retreived Product Line/SysId from WMI: " + strTempProdLine.ToUpper() + " and " + strTempSysID);
            ProductLine = strTempProdLine.ToUpper();
            SysId = strTempSysID;
            return true;
        }
    }
}
