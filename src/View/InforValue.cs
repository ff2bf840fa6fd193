/*
 * Plain pair of text properties, Item and Value, with an empty constructor and automatic getters
 * and setters.
 */
using DeviceManager.Interface;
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
