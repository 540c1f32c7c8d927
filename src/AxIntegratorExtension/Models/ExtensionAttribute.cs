/*
 * Pairs an AX extension property name with a configuration property id. The constructor sets only
 * those two, so ExpPropValue stays null until a caller assigns it.
 */
namespace AxIntegratorExtension.Models{
    public class ExtensionAttribute
    {
        // =============================================
        // Property Object definition
        // =============================================
        public string  AxExtensionProp { get; set; }
        public string ExpPropId { get; set; }
        public string ExpPropValue { get; set; }
        

        // =============================================
        // Constructor
        // =============================================

        public ExtensionAttribute(string _axExtensionProp, string _expPropId)
        {
            this.AxExtensionProp = _axExtensionProp;
            this.ExpPropId = _expPropId;
        }
    }
    
}
