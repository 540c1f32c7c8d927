/*
 * Reads a door id and its quantity from a configuration XML element. The quantity comes from the
 * "quantity" child's text, and the id from the text of "property" children whose id attribute is
 * S_DoorID. Each step writes a diagnostic log line.
 */
using System;
using System.Xml.Linq;
using System.Xml.XPath;
using Experlogix.Common.Utility;
using Experlogix.Core.Utility;

namespace AxIntegratorExtension.Models
{
    public class DoorId
    {
        // =============================================
        // Door Id Class definition
        // =============================================
        
        public string DoorIdVal { get; set; }
        public int DoorIdQty { get; set; }        

        public DoorId(XElement _configXml)
        {
            // With no "quantity" child the value is null, and Convert.ToInt32 turns that into 0.
            DoorIdQty = Convert.ToInt32(_configXml?.XPathSelectElement("quantity")?.Value);
            Experlogix.Common.Utility.Log.WriteDiagIf(1, $"Door Id Qty: {DoorIdQty}");                               
           
            // Every matching element overwrites DoorIdVal, so if several exist the one visited
            // last is kept. If none match, DoorIdVal stays null.
            _configXml.XPathSelectElements("property[@id='S_DoorID']")?.
            ForEach(c => 
            { 
                Experlogix.Common.Utility.Log.WriteDiagIf(1, $"Start Set Value to DoorID value:"+ c?.Value.ToString());
                DoorIdVal = c?.Value.ToString(); 
                Experlogix.Common.Utility.Log.WriteDiagIf(1, $"{DoorIdVal}");                
            });
        }
    }
    

}
