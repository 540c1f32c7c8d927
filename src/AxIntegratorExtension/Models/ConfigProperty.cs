/*
 * Defines two id/value pair types with the same shape. ConfigProperty is the pair that
 * CnfgTableCat and cutListCat build from "property" elements and then search by id.
 * ShopDrawingProperties holds the same two strings.
 */
using System.Xml.XPath;

namespace AxIntegratorExtension.Models{
    public class ShopDrawingProperties
    {
        // =============================================
        // Property Object definition
        // =============================================
        public string  ExpPropId { get; set; }
        public string ExpPropValue { get; set; }
        

        // =============================================
        // Constructor
        // =============================================

        public ShopDrawingProperties(string _propId, string _propValue)
        {
            this.ExpPropId = _propId;
            this.ExpPropValue = _propValue;
        }
    }
    
    public class ConfigProperty
    {
        // =============================================
        // Property Object definition
        // =============================================
        public string  ExpPropId { get; set; }
        public string ExpPropValue { get; set; }
        

        // =============================================
        // Constructor
        // =============================================

        public ConfigProperty(string _propId, string _propValue)
        {
            // Both values are stored as given, with no trimming or null checks. Callers are
            // expected to filter out blank ids and values before constructing a pair.
            this.ExpPropId = _propId;
            this.ExpPropValue = _propValue;
        }
    }

    
}
