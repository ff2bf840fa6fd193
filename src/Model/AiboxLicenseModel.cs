using System;

namespace DeviceManager.Model
{
    /// <summary>
    /// Plain field holder with no constructor, so every string stays null until assigned.
    /// </summary>
    public class AiboxLicenseModel
    {
        public String strMacAddr; // Mac Address
        public String strModelName; // Model Name
        public String strModelNum;  // Model Number
        public String strLicense; // License
    }
}
