using DeviceManager.Interface;
using DeviceManager.ModalWindows;
using DeviceManager.Network;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeviceManager.View
{
    public class InforValue
    {
        public InforValue()
        {
        }

        public string Item
        {
            get;
            set;
        }

        public string Value
        {
            get;
            set;
        }
    }
}
