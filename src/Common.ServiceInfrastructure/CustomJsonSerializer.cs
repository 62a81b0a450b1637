/*
 * A Json.NET serializer that writes property names in camel case, so OrderNumber becomes
 * orderNumber.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Common.ServiceInfrastructure
{
    public class CustomJsonSerializer : JsonSerializer
    {
        public CustomJsonSerializer()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver();
        }
    }
}
