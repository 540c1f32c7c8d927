/*
 * Extends the configurator's save into Dynamics: once a save succeeds, it reads the saved
 * configuration XML for the current line item and writes extra data to the ERP through its OData
 * data entities and custom service endpoints. BeforeSaveToAx records the company used as
 * dataAreaId. AfterSaveToAx then sets the entity id and order type, fills ConfigLines through
 * ExtractLineXml, stores the save context in saveContextG and runs ProcessConfigLines. For sales
 * orders, ProcessConfigLines finds the matching sales line, activates BOM and route versions, and
 * replaces door ids, variant descriptions, cut lists, product variant attributes and configurator
 * table rows. Most writes read the existing rows, delete them in one OData batch changeset and
 * insert new rows in another, and errors around the batch and post calls are logged with
 * Log.WriteDiagIf rather than rethrown.
 */
namespace AxIntegratorExtension
{
    using Experlogix.MPC.Common;
    using Experlogix.MPC.Common.Integration.MSAx;
    using Experlogix.MSAx.Core;
    using Experlogix.Common.Utility;
    using Experlogix.MPC.Common.Integration;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Xml.Linq;
    using System.Xml.XPath;
    using System.Net.Http;
    using System.Linq;
    using System.Globalization;
    using Newtonsoft.Json.Linq;
    using AxIntegratorExtension.Models;
    using Experlogix.Core.Utility;

    /// <summary>
    /// Integrator extension whose instance fields carry state from AfterSaveToAx into the per-line
    /// helpers, so the helpers depend on those fields being set first.
    /// </summary>
    public class DfoIntegratorExtension : AxWebIntegratorExtensionBase
    {
        /// <summary>
        /// Order or quote number taken from the dynamic service context in AfterSaveToAx; used as
        /// the SalesOrderNumber or SalesQuotationNumber filter and passed to ConfigLine.
        /// </summary>
        public string EntityId;
        /// <summary>
        /// Filled by ExtractLineXml and walked by ProcessConfigLines; entries are only appended
        /// here, never removed.
        /// </summary>
        public List<ConfigLine> ConfigLines = new List<ConfigLine>();
        /// <summary>
        /// Source list for SaveRouteResourceRequirementsInBatch, which posts one row per entry.
        /// </summary>
        public List<ResourceRequirement> ResourceRequirements = new List<ResourceRequirement>();
        /// <summary>
        /// Company name sent as dataAreaId in every OData filter, key and body; set in
        /// BeforeSaveToAx and again in ExtractLineXml.
        /// </summary>
        public string CompanyName;
        /// <summary>
        /// True when the saved entity's object type is SalesOrder; only sales orders get the
        /// per-line writes in ProcessConfigLines, and it also picks the attachment entity in
        /// UpdateNotesInDfo.
        /// </summary>
        public bool IsSalesOrder;
        /// <summary>
        /// Set to true by ProcessConfigLines when any config line has notes, and read in
        /// AfterSaveToAx to decide whether UpdateNotesInDfo runs.
        /// </summary>
        public bool UpdateNotes;
        /// <summary>
        /// Save context kept from AfterSaveToAx; its LineItemId + 1 is the exp_linenumber used by
        /// the sales line lookups, so it must be assigned before ProcessConfigLines.
        /// </summary>
        public ISaveContext saveContextG;

        #region BeforeSaveToAx
        /// <summary>
        /// Before the write, only records the company name for later OData calls and leaves the
        /// cancel decision to the base class.
        /// </summary>
        public override void BeforeSaveToAx(AxContext axContext, string xmlConfiguration, ISaveContext saveContext, out bool cancel)
        {
            Log.WriteDiagIf(1, "Starting BeforeSaveToAX.");
            
            CompanyName = axContext.AxIdentifier.Company.Name;
            Log.WriteDiagIf(1, "This is the company: " + CompanyName);

            // The base implementation assigns the out parameter cancel, so this call is what gives
            // cancel its value.
            base.BeforeSaveToAx(axContext, xmlConfiguration, saveContext, out cancel);

          

            Log.WriteDiagIf(1, "End BeforeSaveToAX.");
        }
        #endregion

        #region Get SalesLine Details
        /// <summary>
        /// Returns a comma-separated string that contains the ItemNumber, BOMId, ProductConfigurationId, ProductColorId, ProductSizeId, ProductStyleId, ShippingSiteId and RouteId
        /// </summary>
        public string GetSalesLineDetails(AxContext _context, string _salesId, string _recordId)
        {
            Log.WriteDiagIf(2, "S T A R T - SO LINES - DETAILS");

            // The configurator's line item id is zero-based, while exp_linenumber appears to count
            // from one; for example, LineItemId 0 looks up exp_linenumber 1.
            int SalesLineNumber = this.saveContextG.LineItemId + 1;

            // Matches the sales line on company, order, configurator record id and line number,
            // takes at most one row, and selects only the eight fields joined below; each literal
            // goes through ODataText, so quotes are doubled and the value is percent-encoded.
            string uri = string.Format("https://{0}/data/ExpSalesOrderLines?$top=1&$filter=dataAreaId eq '{1}' and SalesOrderNumber eq '{2}' and exp_recordid eq '{3}' and exp_linenumber eq {4} &$select=ItemNumber,BOMId,ProductConfigurationId,ProductColorId,ProductSizeId,ProductStyleId,ShippingSiteId,RouteId&cross-company=true", _context.AxIdentifier.WebServiceServer, ODataText(this.CompanyName), ODataText(_salesId), ODataText(_recordId), SalesLineNumber);
            string textResponse = JsonHttpClient.GetData(uri, _context.DynamicServiceContext.UsedOAuthHeader);

            // Parsing happens outside the try, so a response that is not JSON escapes this method;
            // only a missing row or field is handled below.
            JObject o = JObject.Parse(textResponse);
            
            Log.WriteDiagIf(2, string.Format("JTEXT - SALES LINES DETAILS - {0}", o));
            
            // The order of these eight fields is the contract for ActivateSalesLineBoms and
            // ActivateSalesLineRoutes, which read them back by index 0 to 7 (RouteId is index 7).
            try
            {
                // When the value array is empty, indexing [0] throws and the catch turns the
                // result into an empty string.
                textResponse = (string)o["value"][0]["ItemNumber"];
                textResponse += "," + (string)o["value"][0]["BOMId"];
                textResponse += "," + (string)o["value"][0]["ProductConfigurationId"];
                textResponse += "," + (string)o["value"][0]["ProductColorId"];
                textResponse += "," + (string)o["value"][0]["ProductSizeId"];
                textResponse += "," + (string)o["value"][0]["ProductStyleId"];
                textResponse += "," + (string)o["value"][0]["ShippingSiteId"];
                textResponse += "," + (string)o["value"][0]["RouteId"];
            }
            catch
            {
                // An empty string tells callers that no sales line details were found.
                textResponse = string.Empty;
                Log.WriteDiagIf(1, "Could not parse json for Sales Line attributes.");
            }

            Log.WriteDiagIf(2, "E N D - SO LINES - DETAILS");

            return textResponse;
        }
        #endregion

        #region ActivateSalesLineBoms
        /// <summary>
        /// Asks a custom service to activate the BOM version for the item and variant described by
        /// the comma-separated details from GetSalesLineDetails.
        /// </summary>
        private void ActivateSalesLineBoms(AxContext axContext, ISaveContext saveContext, string _salesLineAttributes)
        {
            Log.WriteDiagIf(2, string.Format("ACTIVATE SALES LINE BOMS -> SAVE TYPE:{0}",saveContext.SaveType));

            // Quotes never activate BOM versions, so the method returns before parsing anything.
            if (saveContext.SaveType == SaveType.Quote) return;

            // Get Sales Line BOM detalis
            string[] salesLineAttributes = _salesLineAttributes.Split(',');

            // Indexes follow the order built in GetSalesLineDetails: 0 item, 1 BOM, 2
            // configuration, 3 color, 4 size, 5 style, 6 site.
            string itemId = salesLineAttributes[0];
            string bomId = salesLineAttributes[1];
            string configId = salesLineAttributes[2];
            string colorId = salesLineAttributes[3];
            string sizeId = salesLineAttributes[4];
            string styleId = salesLineAttributes[5];
            string siteId = salesLineAttributes[6];

            Log.WriteDiagIf(2, "LINE - DETAILS -: " + itemId + " - " + bomId + " -" + configId + " - " + colorId + " - " + sizeId + " - " + styleId + " - " + siteId + " ");

            try
            {
                string errorResponse = string.Empty;

                string uri = "https://" + axContext.AxIdentifier.WebServiceServer + "/api/services/Experlogix/ExperlogixServices/activateBOMVersion";
                
                // The body is built by hand; JsonText wraps each value in quotes and escapes it,
                // and a null becomes an empty JSON string.
                string activeBOMVersion = JsonHttpClient.PostData(uri, "{\"itemId\":" + JsonText(itemId) + "," +
                                                                                "\"bomId\":" + JsonText(bomId) + "," +
                                                                                "\"configId\":" + JsonText(configId) + "," +
                                                                                "\"colorId\":" + JsonText(colorId) + "," +
                                                                                "\"sizeId\":" + JsonText(sizeId) + "," +
                                                                                "\"styleId\":" + JsonText(styleId) + "," +
                                                                                "\"siteId\":" + JsonText(siteId) + "}", axContext.DynamicServiceContext.UsedOAuthHeader, out errorResponse);

                Log.WriteDiagIf(2, "STRING ACTIVE BOM VERSION: " + activeBOMVersion);

                // Any non-empty reply from the service is treated as an error message, while an
                // empty reply means the version was activated.
                if (!string.IsNullOrEmpty(activeBOMVersion))
                {
                    // The exception is caught just below, so a failed activation is only logged
                    // and the caller carries on with route activation.
                    throw new ApplicationException("Could not activate Bom: " + activeBOMVersion);
                }

            }
            catch
            {
                Log.WriteDiagIf(2, "Error in Activate Line BOM for Item: " + itemId + " - BOM: " + bomId);
            }
        }
        #endregion

        #region ActivateSalesLineRoutes
        /// <summary>
        /// Asks a custom service to activate the route version, using the same comma-separated
        /// sales line details as the BOM activation.
        /// </summary>
        private void ActivateSalesLineRoutes(AxContext axContext, ISaveContext saveContext, string _salesLineAttributes)
        {
            Log.WriteDiagIf(2, string.Format("ACTIVATE SALES LINE ROUTE -> SAVE TYPE:{0}", saveContext.SaveType));

            // As with BOMs, quotes skip route activation entirely.
            if (saveContext.SaveType == SaveType.Quote) return;

            // Get Sales Line route details
            string[] salesLineAttributes = _salesLineAttributes.Split(',');

            string itemId = salesLineAttributes[0];
            // Index 7 is the RouteId appended last in GetSalesLineDetails; it is held in the
            // variable bomId and sent as routeId in the body below.
            string bomId = salesLineAttributes[7];
            string configId = salesLineAttributes[2];
            string colorId = salesLineAttributes[3];
            string sizeId = salesLineAttributes[4];
            string styleId = salesLineAttributes[5];
            string siteId = salesLineAttributes[6];

            Log.WriteDiagIf(2, "LINE - DETAILS -: " + itemId + " - " + bomId + " -" + configId + " - " + colorId + " - " + sizeId + " - " + styleId + " - " + siteId + " ");

            try
            {
                string errorResponse = string.Empty;

                string uri = "https://" + axContext.AxIdentifier.WebServiceServer + "/api/services/Experlogix/ExperlogixServices/ActivateRouteVersion";

                string activeROUTEVersion = JsonHttpClient.PostData(uri, "{\"itemId\":" + JsonText(itemId) + "," +
                                                                                "\"routeId\":" + JsonText(bomId) + "," +
                                                                                "\"configId\":" + JsonText(configId) + "," +
                                                                                "\"colorId\":" + JsonText(colorId) + "," +
                                                                                "\"sizeId\":" + JsonText(sizeId) + "," +
                                                                                "\"styleId\":" + JsonText(styleId) + "," +
                                                                                "\"siteId\":" + JsonText(siteId) + "}", axContext.DynamicServiceContext.UsedOAuthHeader, out errorResponse);

                Log.WriteDiagIf(2, "STRING ACTIVE ROUTE VERSION: " + activeROUTEVersion);

                // As with BOMs, a non-empty reply is taken as the failure text; the throw lands in
                // the catch below, so the failure is only logged.
                if (!string.IsNullOrEmpty(activeROUTEVersion))
                {
                    throw new ApplicationException("Could not activate Route: " + activeROUTEVersion);
                }

            }
            catch
            {
                Log.WriteDiagIf(2, "Error in Activate Line Route for Item: " + itemId + " - BOM: " + bomId);
            }
        }
        #endregion

        #region ConfigLines
        /// <summary>
        /// Parses the configuration XML and adds a ConfigLine for each line item that belongs to
        /// the given configurator line id.
        /// </summary>
        public void ExtractLineXml(AxContext axContext, string xmlConfiguration, int expLineNumber)
        {

            XElement doc = XElement.Parse(xmlConfiguration);

            Log.WriteDiagIf(3, "Whole XML: " + doc.ToString());

            CompanyName = axContext.AxIdentifier.Company.Name;

            // The first lookup returns the child line items nested under the first childconfigs
            // element of the matching line item.
            IEnumerable<XElement> items = doc.XPathSelectElements(string.Format("/lineitem[@id={0}]/childconfigs[1]/lineitem", expLineNumber)); // This is for PL order/quote/web order
            // When there are no nested children, the matching line item itself becomes the single
            // config line.
            if (items.Count() == 0)
            {
                items = doc.XPathSelectElements(string.Format("/lineitem[@id={0}]", expLineNumber)); // This is for Empower order/quote
            }
            // Each ConfigLine gets the current EntityId and IsSalesOrder, so both must already be
            // set, as AfterSaveToAx does before calling this.
            items.ForEach(x => ConfigLines.Add(new ConfigLine(x, EntityId, IsSalesOrder)));
        }

        /// <summary>
        /// Runs the per-line ERP updates for every extracted config line. Quotes only feed the
        /// notes flag, while sales orders also get activation, door ids, descriptions, cut lists,
        /// attributes and configurator rows, in that order.
        /// </summary>
        public void ProcessConfigLines(AxContext axContext)
        {
            foreach (var _configLine in ConfigLines)
            {
                Experlogix.Common.Utility.Log.WriteDiagIf(2, "ProcessConfigLines #" + _configLine.Exp_OrderIndex);

                // The flag is only ever raised here, so one line with notes is enough for
                // UpdateNotesInDfo to run after processing.
                if (_configLine.HasNotes)
                {
                    Experlogix.Common.Utility.Log.WriteDiagIf(2, "Setting UpdateNotes to TRUE");
                    UpdateNotes = true;
                }
                
                if (IsSalesOrder)
                {
                    // Returns "lotId,lineNumber", or an empty string when no matching sales line
                    // was found.
                    string salesLineSalesRecId = this.GetSalesLineInventoryLotId(axContext, EntityId, _configLine.Exp_RecordId);

                    // Any() on a string is true when it has at least one character, so lines not
                    // yet present on the order are skipped.
                    if (salesLineSalesRecId.Any())
                    {                       
                        var splitArr = salesLineSalesRecId.Split(',');
                        string inventoryLotId = splitArr[0];

                        int salesLineNumber = int.Parse(splitArr[1]);

                        // Start Activation of BOM
                        foreach (var item in splitArr)
                        {
                            Log.WriteDiagIf(2, "SOLineNumber = " + item);
                        }

                        Log.WriteDiagIf(2, "S T A R T - ACTIVATE - BOM");

                        // The details are fetched once and shared by both activations below, so
                        // each reads the same item, configuration and site values.
                        string expDetails = this.GetSalesLineDetails(axContext, EntityId, _configLine.Exp_RecordId);
                        this.ActivateSalesLineBoms(axContext, this.saveContextG, expDetails);

                        Log.WriteDiagIf(2, "E N D - ACTIVATE - BOM");
                        // Start Activation of Routes

                        Log.WriteDiagIf(2, "S T A R T - ACTIVATE - ROUTE");

                        this.ActivateSalesLineRoutes(axContext, this.saveContextG, expDetails);

                        Log.WriteDiagIf(2, "E N D - ACTIVATE - ROUTE");
                        // End Activation

                        if (_configLine.DoorIdVals.Any())
                        {
                            Log.WriteDiagIf(2, "Starting Process Door Id");
                            _configLine.DoorIdVals.ForEach(d =>
                            {
                                Log.WriteDiagIf(2, $"DoorId = {d.DoorIdVal}, DoorId Qty = {d.DoorIdQty}");
                            });
                            
                            // Replaces the door id detail and subline rows for this order line;
                            // see SaveDoorId and SaveLineDetailsInBatch.
                            this.SaveDoorId(axContext, EntityId, _configLine.Exp_RecordId, _configLine.DoorIdVals);
                            
                            Log.WriteDiagIf(2, "End Process Door Id");
                        }

                        if (_configLine.VarianDescriptionVals.Any())
                        {
                            Log.WriteDiagIf(1, "START  VARIANT DESCRIPTION PROCESS");

                            _configLine.VarianDescriptionVals.ForEach(d =>
                            {
                                Log.WriteDiagIf(1, "Variant Description = " + d.VariantDescriptionVal + ", Variant Number = " + d.VariantNumberVal);
                            });

                            // Patches the description of each listed variant only where it differs
                            // from what the ERP already holds.
                            this.UpdateVariantDescr(axContext, _configLine.VarianDescriptionVals);

                            Log.WriteDiagIf(1, "END  VARIANT DESCRIPTION PROCESS");

                        }

                        if (_configLine.CutListCats.Any())
                        {
                            Log.WriteDiagIf(2, "Inventory Lot Id " + inventoryLotId);
                            // Cut list rows are keyed by InventTransId, which is set to this
                            // inventory lot id, so without a lot id they are not written.
                            if (!string.IsNullOrWhiteSpace(inventoryLotId))
                            {
                                Log.WriteDiagIf(2, "Starting  M A T E R I A L  C U T  L I S T ");
                                SaveMaterialCutListInBatch(axContext, inventoryLotId, _configLine.CutListCats);
                                Log.WriteDiagIf(2, "End  M A T E R I A L  C U T  L I S T ");
                            }
                        }


                        _configLine.CnfgTableCats.ForEach(c =>
                        {
                            Log.WriteDiagIf(2, $"CnfgTable - Line #{_configLine.LineId}: BomLevel = {c.BomLevel}, ItemNo = {c.ItemNo}, ConfigId = {c.ConfigId}");
                        });

                        
                        // CSI lines and lines that are not product masters have no released
                        // variant to attach attributes to, so this whole block is skipped for
                        // them.
                        if (_configLine.SeriesId != "CSILine" && _configLine.IsProductMaster)
                            {
                                string productVariantNumber = GetProductVariantNumber(axContext, _configLine.ItemId, _configLine.ConfigId);
                                Log.WriteDiagIf(2, "Product Variant " + productVariantNumber);

                                Log.WriteDiagIf(2, "Before calling DeleteProductVariantAttributesInBatch");
                                // Existing attributes are deleted first, so the saves below
                                // replace the variant's attribute set rather than adding to it.
                                DeleteProductVariantAttributesInBatch(axContext, productVariantNumber);
                                Log.WriteDiagIf(2, "After calling DeleteProductVariantAttributesInBatch");

                                Log.WriteDiagIf(2, "Before calling SaveProductVariantAttributesInBatch");
                                // Only attributes with a non-blank value are posted; see
                                // SaveProductVariantAttributesInBatch.
                                SaveProductVariantAttributesInBatch(axContext, GetProductVariantNumber(axContext, _configLine.ItemId, _configLine.ConfigId), _configLine.ExtensionAttributes);
                                Log.WriteDiagIf(2, "After calling SaveProductVariantAttributesInBatch");

                                // Each glass sub-assembly item is treated as its own product
                                // master with the same configuration id, and receives the outboard
                                // attribute list.
                                if (_configLine.GlassSubAssyItems.Any())
                                {
                                    _configLine.GlassSubAssyItems.ForEach(c =>
                                    {
                                        string productVariantNumberOB = GetProductVariantNumber(axContext, c, _configLine.ConfigId);
                                        Log.WriteDiagIf(2, "Product Variant OB " + productVariantNumberOB);

                                        Log.WriteDiagIf(2, "Before calling DeleteProductVariantAttributesInBatch OB");
                                        DeleteProductVariantAttributesInBatch(axContext, productVariantNumberOB);
                                        Log.WriteDiagIf(2, "After calling DeleteProductVariantAttributesInBatch OB");

                                        Log.WriteDiagIf(2, "Before calling SaveProductVariantAttributesInBatch (outboard)");
                                        SaveProductVariantAttributesInBatch(axContext, productVariantNumberOB, _configLine.ExtensionAttributesOB);
                                        Log.WriteDiagIf(2, "After calling SaveProductVariantAttributesInBatch (outboard)");
                                    });
                                }

                                Log.WriteDiagIf(2, "Before calling SaveShopDrawingAttributesInBatch");
                                // Shop drawing attributes go to the same variant after the
                                // extension attributes, so the earlier delete does not remove
                                // them.
                                SaveProductVariantAttributesInBatch(axContext, productVariantNumber, _configLine.ShopDrawingAttributes);
                                Log.WriteDiagIf(2, "After calling SaveShopDrawingAttributesInBatch");
                            }
                            else
                            {
                                Log.WriteDiagIf(2, "Skipping ProductVariantAttribute call - not required for CSI order.");
                            }

                        Log.WriteDiagIf(2, "Before calling SaveCnfgTableInBatch");
                        // Runs for every sales order line, including CSI lines.
                        SaveCnfgTableInBatch(axContext, _configLine.CnfgTableCats);
                        Log.WriteDiagIf(2, "After calling SaveCnfgTableInBatch");
                    }
                }
            }
        }
        #endregion

        #region ConfigurableTable

        /// <summary>
        /// Posts configurator table rows one request at a time, instead of in one batch as
        /// SaveCnfgTableInBatch does.
        /// </summary>
        public void SaveCnfgTable(AxContext _context, List<CnfgTableCat> _cnfgTableCat)
        {
            string uri = "https://" + _context.AxIdentifier.WebServiceServer + "/data/AGNSalesConfigurators";
            foreach (var _cnfgTableLine in _cnfgTableCat)
            {
                try
                {
                    string errorResponse = string.Empty;

                    // BomLevel is sent as a JSON string, for example level 2 becomes "2".
                    string dataJson = "{\"ItemNumber\":" + JsonText(_cnfgTableLine.ItemNo) + "," +
                                        "\"ProductConfigurationId\":" + JsonText(_cnfgTableLine.ConfigId) + "," +
                                        "\"ShippingWarehouseId\":" + JsonText(_cnfgTableLine.WarehouseId) + "," +
                                        "\"SalesOrder\":" + JsonText(_cnfgTableLine.SalesOrderId) + "," +
                                        "\"Level\":" + JsonText(_cnfgTableLine.BomLevel.ToString()) + "," +
                                        "\"ShippingSiteId\":" + JsonText(_cnfgTableLine.SiteId) + "}";

                    string stringReturn = JsonHttpClient.PostData(uri, dataJson, _context.DynamicServiceContext.UsedOAuthHeader, out errorResponse);

                    // The out value carries the HTTP status text; anything other than Created is
                    // logged with the returned body, and the loop goes on to the next row.
                    if (errorResponse != "Created")
                    {
                        Log.WriteDiagIf(2, "Config table (Cost rollup) creation error: " + stringReturn);
                    }
                }
                catch
                {
                    Log.WriteDiagIf(2, "Error in SaveCnfgTable for ItemNo: " + _cnfgTableLine.ItemNo + " - ConfigId: " + _cnfgTableLine.ConfigId);
                }
            }
        }

        #endregion

        #region LineDetails

        // Needed for Door Id
        public void SaveLineDetailsInBatch(AxContext _context, List<DoorId> _doorIdvals, int _SoLineNumber, string _Salesid)
        {
            Log.WriteDiagIf(1, "Starting SaveDoorIdInBatch.");

            string baseURL = "https://" + _context.AxIdentifier.WebServiceServer + "/data/";
            string dataEntityName = "TargetLineDetails";

            // OData batch and changeset boundaries must be unique within the request, so each gets
            // a fresh GUID.
            string batchGuid = string.Format("batch_{0}", Guid.NewGuid());
            string changesetDeleteGuid = string.Format("changeset_{0}", Guid.NewGuid());
            string changesetInsertGuid = string.Format("changeset_{0}", Guid.NewGuid());

            MultipartContent batchContent = new MultipartContent("mixed", batchGuid);
            MultipartContent changesetContentDelete = new MultipartContent("mixed", changesetDeleteGuid);
            MultipartContent changesetContentInsert = new MultipartContent("mixed", changesetInsertGuid);

            List<string> existingSublineNumbers = new List<string>();

            int i = 0;

            // Load existing line details
            try
            {

                // Reads every detail row for this order and order line so that each can be deleted
                // before the new one is inserted.
                string queryUrl = string.Format("{0}{1}?$filter={2}&cross-company=true",
                    baseURL,
                    dataEntityName,
                    $"OrderNumber eq '{ODataText(_Salesid)}' and dataAreaId eq '{ODataText(this.CompanyName)}' and OrderLineNumber eq {_SoLineNumber}"
                        );

                string deleteLineDetail = JsonHttpClient.GetData(queryUrl, _context.DynamicServiceContext.UsedOAuthHeader);
                existingSublineNumbers = GetJsonValuesFromArray(deleteLineDetail, "LineNumber");

                if (existingSublineNumbers.Any())
                {
                    // The position of each value in the list travels with it and is passed with
                    // each delete request.
                    var sublineSeqArr = existingSublineNumbers
                        .Select((val, y) => new { val, y })
                        .ToArray();

                    foreach (var item in sublineSeqArr)
                    {
                        i++;

                        // The key gives OrderNumber and dataAreaId as quoted strings, while
                        // LineNumber and OrderLineNumber are unquoted numbers.
                        string deleteUrl = string.Format("{0}{1}(dataAreaId='{2}',OrderNumber='{3}',LineNumber={4},OrderLineNumber={5})?cross-company=true",
                            baseURL,
                            dataEntityName, ODataText(this.CompanyName), ODataText(_Salesid), item.val, _SoLineNumber);

                        changesetContentDelete.Add(JsonHttpClient.CreateHttpMessageContent(HttpMethod.Delete, deleteUrl, item.y, ""));
                    }

                    // Putting all deletes in one changeset lets OData apply them as a unit, ahead
                    // of the insert changeset added later.
                    batchContent.Add(changesetContentDelete);
                }
            }
            catch
            {
                Log.WriteDiagIf(2, "Error retrieving existing LineDetails");
            }

            // insert


            if (_doorIdvals.Any())
            {
                // Only one detail row is created, always with LineNumber 1; SaveSublineInBatch
                // hangs every door id under that line number.
                string dataJson = "{\"OrderNumber\":" + JsonText(_Salesid) + "," +
                                                       "\"OrderLineNumber\":" + _SoLineNumber.ToString() + "," +
                                                       "\"LineNumber\":" + 1.ToString() + "," +
                                                       "\"dataAreaId\":" + JsonText(this.CompanyName) + "}";

                changesetContentInsert.Add(JsonHttpClient.CreateHttpMessageContent(HttpMethod.Post, baseURL + dataEntityName, 1, dataJson));
            }
            

            //Create configurations
            if (_doorIdvals.Any())
            {
                try
                {
                    // Deletes and the insert go out in one batch request, and only when there are
                    // door ids, so with none the existing details stay as they are.
                    batchContent.Add(changesetContentInsert);
                    string jsonInsertReponse = JsonHttpClient.SendBatchRequestAsync(batchContent, baseURL, _context.DynamicServiceContext.UsedOAuthHeader);
                    Log.WriteDiagIf(2, "SaveDoorIdInBatch create call response All: " + jsonInsertReponse);
                }
                catch
                {
                    Log.WriteDiagIf(2, "Error in SaveDoorIdInBatch");
                }

                // Sublines are written after the batch call and even when it failed, because its
                // errors are only logged.
                SaveSublineInBatch(_context, _doorIdvals, _SoLineNumber, _Salesid);
            }
        }

        // Needed for Door Id
        public void SaveSublineInBatch(AxContext _context, List<DoorId> _doorIdvals, int _SOLineNumber, string _Salesid)
        {
            Log.WriteDiagIf(2, "Starting SaveSublineInBatch.");

            string baseURL = "https://" + _context.AxIdentifier.WebServiceServer + "/data/";
            string dataEntityName = "TargetSubLines";

            string batchGuid = string.Format("batch_{0}", Guid.NewGuid());
            string changesetInsertGuid = string.Format("changeset_{0}", Guid.NewGuid());

            List<HttpMessageContent> httpContentsInsert = new List<HttpMessageContent>();

            int i = 0;

            foreach (var _doorIdVal in _doorIdvals)
            {
                i++;

                // SubLineNumber follows the list order, for example three door ids give sublines
                // 1, 2 and 3.
                string dataJson = "{\"OrderNumber\":" + JsonText(_Salesid) + "," +
                                       "\"OrderLineNumber\":" + _SOLineNumber.ToString() + "," +
                                       "\"LineNumber\":" + 1.ToString() + "," + 
                                       "\"SubLineNumber\":" + i.ToString() + "," +
                                       "\"DoorId\":" + JsonText(_doorIdVal.DoorIdVal) + "," +
                                       "\"SubLineQuantity\":" + _doorIdVal.DoorIdQty.ToString() + "," +
                                       "\"dataAreaId\":" + JsonText(this.CompanyName) + "}";

                httpContentsInsert.Add(JsonHttpClient.CreateHttpMessageContent(HttpMethod.Post, baseURL + dataEntityName, i, dataJson));
            }

            //Create configurations
            if (i > 0)
            {
                try
                {
                    string jsonInsertReponse = JsonHttpClient.SendBatchRequestAsync(httpContentsInsert, baseURL, _context.DynamicServiceContext.UsedOAuthHeader);
                    Log.WriteDiagIf(2, "SaveSublineInBatch create call response: " + jsonInsertReponse);
                }
                catch
                {
                    Log.WriteDiagIf(2, "Error in SaveSublineInBatch");
                }
            }
        }

        #endregion

        #region CnfgTable

        /// <summary>
        /// Posts one AGNSalesConfigurators row for each configurator table entry in a single batch
        /// request, without removing rows already there.
        /// </summary>
        public void SaveCnfgTableInBatch(AxContext _context, List<CnfgTableCat> _cnfgTableCat)
        {
            string baseURL = "https://" + _context.AxIdentifier.WebServiceServer + "/data/";
            string dataEntityName = "AGNSalesConfigurators";

            string batchGuid = string.Format("batch_{0}", Guid.NewGuid());
            string changesetDeleteGuid = string.Format("changeset_{0}", Guid.NewGuid());

            List<HttpMessageContent> httpContentsInsert = new List<HttpMessageContent>();

            MultipartContent batchContent = new MultipartContent("mixed", batchGuid);
            MultipartContent changesetContentDelete = new MultipartContent("mixed", changesetDeleteGuid);

            int i = 0;

            foreach (var _cnfgTableLine in _cnfgTableCat)
            {
                i++;

                // The timestamp is taken again for each row, so rows in one batch can differ
                // slightly.
                string hJdate = DateTimeExt.ToIso8601(DateTime.UtcNow);

                string dataJson = "{\"ItemNumber\":" + JsonText(_cnfgTableLine.ItemNo) + "," +
                                    "\"ProductConfigurationId\":" + JsonText(_cnfgTableLine.ConfigId) + "," +
                                    "\"ShippingWarehouseId\":" + JsonText(_cnfgTableLine.WarehouseId) + "," +
                                    "\"SalesOrder\":" + JsonText(_cnfgTableLine.SalesOrderId) + "," +
                                    "\"Level\":" + JsonText(_cnfgTableLine.BomLevel.ToString()) + "," +
                                    "\"ShippingSiteId\":" + JsonText(_cnfgTableLine.SiteId) + "," +
                                    "\"Quantity\":" + Convert.ToString(_cnfgTableLine.Quantity, CultureInfo.InvariantCulture) + "," +
                                    "\"Review\":" + JsonText(_cnfgTableLine.Review) + "," +
                                    "\"Cost\":\"" + "Yes" + "\"," +
                                    "\"UTCTimestamp\":" + JsonText(hJdate) + "," +
                                    "\"dataAreaId\":" + JsonText(this.CompanyName) + "}";

                httpContentsInsert.Add(JsonHttpClient.CreateHttpMessageContent(HttpMethod.Post, baseURL + dataEntityName, i, dataJson));
            }


            //Create configurations

            Log.WriteDiagIf(2, $"Value of: {i}");
            // An empty list leaves i at 0, and no request is sent.
            if (i > 0)
            {
                try
                {
                    string jsonInsertReponse = JsonHttpClient.SendBatchRequestAsync(httpContentsInsert, baseURL, _context.DynamicServiceContext.UsedOAuthHeader);
                    Log.WriteDiagIf(2, "ConfigTable create call response: " + jsonInsertReponse);
                }
                catch
                {
                    Log.WriteDiagIf(1, "Error in SaveCnfgTableInBatch");
                }
            }
        }
        #endregion

        #region RouteResourceRequirements
        /// <summary>
        /// Posts every entry of ResourceRequirements to ExpRouteResourceRequirements in one batch
        /// request.
        /// </summary>
        public void SaveRouteResourceRequirementsInBatch(AxContext _context)
        {
            Log.WriteDiagIf(1, "Starting SaveRouteResourceRequirementsInBatch.");

            string baseURL = "https://" + _context.AxIdentifier.WebServiceServer + "/data/";
            string dataEntityName = "ExpRouteResourceRequirements";

            List<HttpMessageContent> httpContentsInsert = new List<HttpMessageContent>();

            int i = 0;
                      
            foreach (var _ResourceRequirement in ResourceRequirements)
            {
                i++;

                // Unlike the other fields, dataAreaId is placed between literal quotes rather than
                // passed through JsonText.
                string dataJson = "{\"dataAreaId\":\"" + _ResourceRequirement.DataAreaId + "\"," +                                       
                                    "\"RelationshipType\":" + JsonText(_ResourceRequirement.RelationshipType) + "," +
                                    "\"RequiredOperationsResourceType\":" + JsonText(_ResourceRequirement.RequiredOperationsResourceType) + "," +
                                    "\"ProductConfigurationId\":" + JsonText(_ResourceRequirement.ProductConfigurationId) + "," +
                                    "\"RouteId\":" + JsonText(_ResourceRequirement.RouteId) + "," +
                                    "\"WillJobSchedulingUseRequirement\":" + JsonText(_ResourceRequirement.WillJobSchedulingUseRequirement) + "," +
                                    "\"WillOperationSchedulingUseRequirement\":" + JsonText(_ResourceRequirement.WillOperationSchedulingUseRequirement) + "," +
                                    "\"ItemNumber\":" + JsonText(_ResourceRequirement.ItemNumber) + "," +
                                    "\"RequiredOperationsResourceGroupId\":" + JsonText(_ResourceRequirement.RequiredOperationsResourceGroupId) + "," +
                                    "\"RouteOperationId\":" + JsonText(_ResourceRequirement.RouteOperationId) + "," +
                                    "\"ProductionSiteId\":" + JsonText(_ResourceRequirement.ProductionSiteId) + "}";

                httpContentsInsert.Add(JsonHttpClient.CreateHttpMessageContent(HttpMethod.Post, baseURL + dataEntityName, i, dataJson));
            }
            

            //Create configurations
            if (i > 0)
            {
                try
                {
                    string jsonInsertReponse = JsonHttpClient.SendBatchRequestAsync(httpContentsInsert, baseURL, _context.DynamicServiceContext.UsedOAuthHeader);
                    Log.WriteDiagIf(2, "SaveRouteResourceRequirementsInBatch create call response: " + jsonInsertReponse);
                }
                catch
                {
                    Log.WriteDiagIf(1, "Error in SaveRouteResourceRequirementsInBatch");
                }
            }
        }
        #endregion

        #region UpdateNotesInDfo
        /// <summary>
        /// Switches internal notes on the order or quote lines to external access, but only for
        /// notes that also have a row in ExpDocuRefs.
        /// </summary>
        public void UpdateNotesInDfo(AxContext _context)
        {
            Log.WriteDiagIf(3, "Starting UpdateNotesInDfo");

            string baseURL = "https://" + _context.AxIdentifier.WebServiceServer + "/data/";
            // Sales orders and quotations use different attachment entities, and the filter field
            // below switches the same way.
            string dataEntityName = IsSalesOrder ? "SalesOrderLineDocumentAttachments" : "AGNSalesQuotationLineDocumentAttachments";

            string batchGuid = string.Format("batch_{0}", Guid.NewGuid());
            string changesetDeleteGuid = string.Format("changeset_{0}", Guid.NewGuid());
            
            string dataEntityName2 = "ExpDocuRefs";

            List<string> existingDocumentIds = new List<string>();
            List<string> batchIds = new List<string>();

            MultipartContent batchContent = new MultipartContent("mixed", batchGuid);
            List<HttpMessageContent> httpContentsInsert = new List<HttpMessageContent>();

            Log.WriteDiagIf(3, "UpdateNotesInDfo: Getting existing notes.");
            // Selects only DocumentId of internal Note attachments, for example on order SO-1 in
            // company usmf.
            string existingNotes = JsonHttpClient.GetData($@"{baseURL}{dataEntityName}?$filter={(this.IsSalesOrder ? "SalesOrderNumber" : "SalesQuotationNumber")} eq '{ODataText(this.EntityId)}' and dataAreaId eq '{ODataText(this.CompanyName)}' and DocumentAttachmentTypeCode eq 'Note' and AccessRestriction eq Microsoft.Dynamics.DataEntities.DocuRestriction'Internal'&$select=DocumentId&cross-company=true", _context.DynamicServiceContext.UsedOAuthHeader);
            existingDocumentIds = GetJsonValuesFromArray(existingNotes, "DocumentId");
            Log.WriteDiagIf(3, "UpdateNotesInDfo: Finished getting existing notes.");

            if (existingDocumentIds.Any())
            {
                Log.WriteDiagIf(3, "UpdateNotesInDfo: Found existing notes, starting to update.");

                var documentIds = existingDocumentIds
                    .Select((val, x) => new { val, x })
                    .ToArray();

                foreach (var documentId in documentIds)
                {
                    Log.WriteDiagIf(3, "Getting existing notes from EL.");
                    // DocumentId is placed without quotes, as the key literal read back from the
                    // first query; one GET is made for each note.
                    string jsonResult = JsonHttpClient.GetData($@"{baseURL}{dataEntityName2}?$filter=DocuDocumentId eq {documentId.val} and dataAreaId eq '{ODataText(this.CompanyName)}'&cross-company=true", _context.DynamicServiceContext.UsedOAuthHeader);
                    batchIds = GetJsonValuesFromArray(jsonResult, "DocuDocumentId");
                    Log.WriteDiagIf(3, "Finished getting existing notes from EL.");
                    
                    // A note is only patched when ExpDocuRefs returns at least one row for it.
                    if (batchIds.Any())
                    {
                        string queryUrl = $@"{baseURL}{dataEntityName}(dataAreaId='{ODataText(this.CompanyName)}',DocumentId={documentId.val})?cross-company=true";
                        string dataJson = "{\"AccessRestriction\": \"External\"}";
                        // PATCH changes only AccessRestriction, and the note's position in the
                        // list goes with the request.
                        httpContentsInsert.Add(JsonHttpClient.CreateHttpMessageContent(new HttpMethod("PATCH"), queryUrl, documentId.x, dataJson));
                    }
                }
              
                Log.WriteDiagIf(3, "UpdateNotesInDfo: Found existing notes, starting to update.");

                try
                {
                    
                    // All patches collected above go out together in one batch request after the
                    // loop.
                    string responseContent = JsonHttpClient.SendBatchRequestAsync(httpContentsInsert, baseURL, _context.DynamicServiceContext.UsedOAuthHeader);
                    Log.WriteDiagIf(3, "UpdateNotesInDfo Patch response: " + responseContent);
                }
                catch (Exception ex)
                {
                    Log.WriteDiagIf(1, $@"Error in UpdateNotesInDfo: {ex}");
                }

                Log.WriteDiagIf(3, "UpdateNotesInDfo: Finished updating existing notes.");
            }
            Log.WriteDiagIf(3, "Ending UpdateNotesInDfo");
        }
        #endregion

        #region ProductVariantAttributes

        /// <summary>
        /// Deletes every AGNEcoResProductAttributes row for one product variant in the current
        /// company, in a single batch request.
        /// </summary>
        public void DeleteProductVariantAttributesInBatch(AxContext _context, string productVariantNumber)
        {
            string baseURL = "https://" + _context.AxIdentifier.WebServiceServer + "/data/";
            string dataEntityName = "AGNEcoResProductAttributes";

            string batchGuid = string.Format("batch_{0}", Guid.NewGuid());
            string changesetDeleteGuid = string.Format("changeset_{0}", Guid.NewGuid());

            MultipartContent batchContent = new MultipartContent("mixed", batchGuid);
            MultipartContent changesetContentDelete = new MultipartContent("mixed", changesetDeleteGuid);

            List<string> existingProductAttributes = new List<string>();

            int i = 0;

            //Delete configurations
            try
            {
                // Only the Attribute name is selected, since together with the variant number and
                // company it forms the delete key below.
                string existingProdAttributes = JsonHttpClient.GetData(baseURL + dataEntityName + "?$filter=DistinctProductVariant_DisplayProductNumber eq '" + ODataText(productVariantNumber) + "' and dataAreaId eq '" + ODataText(this.CompanyName) + "'&$select=Attribute&cross-company=true", _context.DynamicServiceContext.UsedOAuthHeader);
                Log.WriteDiagIf(2, "getProductAttributes call response: " + existingProdAttributes);
                existingProductAttributes = GetJsonValuesFromArray(existingProdAttributes, "Attribute");
            

                if (existingProductAttributes.Any())
                {
                    var productAttributes = existingProductAttributes
                        .Select((val, x) => new { val, x })
                        .ToArray();

                    foreach (var productAttribute in productAttributes)
                    {
                        // Attribute names pass through ODataText, so a quote in a name is doubled
                        // before it goes into the key.
                        string deleteUrl = baseURL + dataEntityName + "(DistinctProductVariant_DisplayProductNumber='" + ODataText(productVariantNumber) + "',Attribute='" + ODataText(productAttribute.val) + "',dataAreaId='" + ODataText(this.CompanyName) + "')?cross-company=true";
                        Log.WriteDiagIf(1, "Delete URL:" + deleteUrl);
                        changesetContentDelete.Add(JsonHttpClient.CreateHttpMessageContent(HttpMethod.Delete, deleteUrl, productAttribute.x, ""));
                    }
                    
                    // i only marks that at least one delete was queued, so it becomes 1 once
                    // rather than counting rows.
                    i++;
                    batchContent.Add(changesetContentDelete);
                }
            }
            catch
            {
                Log.WriteDiagIf(1, "Error retrieving existing product attributes");
            }

            try
            {
                // When no attributes exist, or the lookup failed, no batch is sent.
                if (i > 0)
                {
                    string jsonDeleteReponse = JsonHttpClient.SendBatchRequestAsync(batchContent, baseURL, _context.DynamicServiceContext.UsedOAuthHeader);
                    Log.WriteDiagIf(2, "Attribute delete call response: " + jsonDeleteReponse);
                }
            }
            catch
            {
                Log.WriteDiagIf(2, "Error in DeleteProductVariantAttributesInBatch");
            }
        }

        /// <summary>
        /// Creates attribute rows for one product variant in a single changeset; values that are
        /// null, empty or whitespace are skipped and do not use up a request number.
        /// </summary>
        public void SaveProductVariantAttributesInBatch(AxContext _context, string productVariantNumber, List<ExtensionAttribute> _extensionAttributes)
        {
            string baseURL = "https://" + _context.AxIdentifier.WebServiceServer + "/data/";
            string dataEntityName = "AGNEcoResProductAttributes";

            string batchGuid = string.Format("batch_{0}", Guid.NewGuid());
            string changesetInsertGuid = string.Format("changeset_{0}", Guid.NewGuid());

            MultipartContent batchContent = new MultipartContent("mixed", batchGuid);
            MultipartContent changesetContentInsert = new MultipartContent("mixed", changesetInsertGuid);

            int i = 0;

            //create configurations
            foreach (var extAttribute in _extensionAttributes)
            {
                Log.WriteDiagIf(2, "ExtensionAttributes - Property name: " + extAttribute.AxExtensionProp + ", Value = " + extAttribute.ExpPropValue);

                if (!string.IsNullOrWhiteSpace(extAttribute.ExpPropValue))
                {
                    i++;

                    // Attribute, variant number, value and company are each escaped as JSON
                    // strings by JsonText.
                    string dataJson = 	"{\"Attribute\": " + JsonText(extAttribute.AxExtensionProp) + "," +
                                            "\"DistinctProductVariant_DisplayProductNumber\": " + JsonText(productVariantNumber) + "," +
                                            "\"Value\": " + JsonText(extAttribute.ExpPropValue) + "," +
                                            "\"dataAreaId\": " + JsonText(this.CompanyName) + "}";
                   
                    changesetContentInsert.Add(JsonHttpClient.CreateHttpMessageContent(HttpMethod.Post, baseURL + dataEntityName, i, dataJson));
                }
            }

            try
            {
                // When every value is blank nothing is sent, and the variant keeps whatever
                // attributes the delete step left.
                if (i > 0)
                {
                    batchContent.Add(changesetContentInsert);
                    string jsonInsertReponse = JsonHttpClient.SendBatchRequestAsync(batchContent, baseURL, _context.DynamicServiceContext.UsedOAuthHeader);
                    Log.WriteDiagIf(2, "Attribute create call response: " + jsonInsertReponse);
                }
            }
            catch
            {
                Log.WriteDiagIf(1, "Error in SaveProductVariantAttributesInBatch");
            }
        }

        /// <summary>
        /// Per attribute, deletes the existing row and then posts the new value, one request each;
        /// only an exactly empty value is skipped here.
        /// </summary>
        public void SaveProductVariantAttributes(AxContext _context, string productVariantNumber, List<ExtensionAttribute> _extensionAttributes)
        {
            string uri = "https://" + _context.AxIdentifier.WebServiceServer + "/data/AGNEcoResProductAttributes";

            foreach (var extAttribute in _extensionAttributes)
            {
                Log.WriteDiagIf(2, "ExtensionAttributes - Property name: " + extAttribute.AxExtensionProp + ", Value = " + extAttribute.ExpPropValue);

                if (extAttribute.ExpPropValue != "")
                {
                    try
                    {
                        string dataJson = "{\"Attribute\": " + JsonText(extAttribute.AxExtensionProp) + "," +
                                            "\"DistinctProductVariant_DisplayProductNumber\": " + JsonText(productVariantNumber) + "," +    
                                            "\"Value\": " + JsonText(extAttribute.ExpPropValue) + "}";

                       // The delete key matches the one used in
                       // DeleteProductVariantAttributesInBatch, but is built for this one
                       // attribute.
                       string uriDelete = uri + "(DistinctProductVariant_DisplayProductNumber='" + ODataText(productVariantNumber) + "',Attribute='" + ODataText(extAttribute.AxExtensionProp) + "',dataAreaId='" + ODataText(this.CompanyName) + "')";
                        
                        string deleteText = string.Empty;
                        string deleteErrorResponse = string.Empty;
                       
                        // The delete result is only logged, so a missing row does not stop the
                        // post that follows.
                        deleteText = JsonHttpClient.DeleteData(uriDelete, _context.DynamicServiceContext.UsedOAuthHeader, out deleteErrorResponse);
                        Log.WriteDiagIf(2, "SaveProductVariantAttributes deleteText call response: " + deleteErrorResponse);

                        string errorResponse = string.Empty;
                        string stringReturn = JsonHttpClient.PostData(uri, dataJson, _context.DynamicServiceContext.UsedOAuthHeader, out errorResponse);
                        Log.WriteDiagIf(2, "SaveProductVariantAttributes text call response: " + errorResponse);

                        // Success is judged only by the status text Created; anything else is
                        // logged with the response body.
                        if (errorResponse != "Created")
                        {
                            Log.WriteDiagIf(1, "Product variant attr creation error: " + stringReturn);
                        }
                    }
                    catch
                    {
                        Log.WriteDiagIf(1, "Error in SaveProductVariantAttributes for " + extAttribute.AxExtensionProp);
                    }
                }
            }
        }

        #endregion

        #region

        /// <summary>
        /// For each variant description, reads the released variant and patches its
        /// ProductDescription where the stored text differs.
        /// </summary>
        public void UpdateVariantDescr(AxContext _context, List<VariantDescription> _variantDescriptionvals)
        {
            Log.WriteDiagIf(2, "START UPDATE VARIANT DESCRIPTION");

            string baseURL = "https://" + _context.AxIdentifier.WebServiceServer + "/data/";

            string dataEntityName = "ReleasedProductVariants";

            string batchGuid = string.Format("batch_{0}", Guid.NewGuid());
            string changesetGuid = string.Format("changeset_{0}", Guid.NewGuid());

            List<HttpMessageContent> httpContents = new List<HttpMessageContent>();

            List<string> existingVariants = new List<string>();

            _variantDescriptionvals.ForEach(s =>
            {
                // The lookup is by variant number and company, and the rows' ProductDescription
                // values are compared below.
                string existingproductvariants = JsonHttpClient.GetData(baseURL + dataEntityName + "?$filter=ProductVariantNumber eq '" + ODataText(s.VariantNumberVal) + "' and dataAreaId eq '" + ODataText(this.CompanyName) + "' &cross-company=true", _context.DynamicServiceContext.UsedOAuthHeader);
                existingVariants = GetJsonValuesFromArray(existingproductvariants, "ProductDescription");

                if (existingVariants.Any())
                {
                    var existVariant = existingVariants
                        .Select((val, x) => new { val, x })
                        .ToArray();
                    
                    foreach(var v in existVariant)
                    {
                        // Rows whose description already matches are left alone, so an unchanged
                        // description sends no request.
                        if(v.val != s.VariantDescriptionVal)
                        {
                            JObject jresult = JObject.Parse(existingproductvariants);

                            // The patch key is taken from the first returned row, whatever row the
                            // comparison is on.
                            string productMasterNumber = (string)jresult["value"][0]["ProductMasterNumber"];
                            string productConfigurationId = (string)jresult["value"][0]["ProductConfigurationId"];

                            // Size, color and style are given as empty strings in the key, so only
                            // variants keyed by configuration alone are addressed.
                            string uri = baseURL + dataEntityName + "(dataAreaId='" + ODataText(this.CompanyName) + "',ProductMasterNumber='" + ODataText(productMasterNumber) + "',ProductConfigurationId='" + ODataText(productConfigurationId) + "',ProductSizeId='',ProductColorId='',ProductStyleId='')?cross-company=true";

                            string dataJson = "{\"ProductDescription\":" + JsonText(s.VariantDescriptionVal) + "}";
                            // The list is cleared before each add, so each differing row goes out
                            // as its own one-request batch.
                            httpContents.Clear();
                            httpContents.Add(JsonHttpClient.CreateHttpMessageContent(new HttpMethod("PATCH"), uri, v.x, dataJson));

                            try
                            {                               
                                string jsonInsertReponse = JsonHttpClient.SendBatchRequestAsync(httpContents, baseURL, _context.DynamicServiceContext.UsedOAuthHeader);
                                Log.WriteDiagIf(2, "UPDATE VARIANT DESCRIPTION create call response All: " + jsonInsertReponse);
                            }
                            catch (Exception ex)
                            {
                                Log.WriteDiagIf(2, $"Error in UPDATE VARIANT DESCRIPTION: {ex}");
                            }
                        }
                    }                  
                }               
            });     
           
            Log.WriteDiagIf(2, "END UPDATE VARIANT DESCRITPION");

        }

        /// <summary>
        /// Finds the ERP sales lines of this order whose exp_linenumber matches the current
        /// configurator line, and rewrites door id details for each.
        /// </summary>
        public void SaveDoorId(AxContext _context, string _salesId, string _recordId, List<DoorId> _doorIdvals)
        {

            List<string> existingSalesLine = new List<string>();

            int SalesLineNumber = this.saveContextG.LineItemId + 1;

            // Unlike the other sales line lookups, this one does not filter on exp_recordid and
            // has no $top, so it can return several lines.
            string uri = string.Format("https://{0}/data/ExpSalesOrderLines?$filter=dataAreaId eq '{1}' and SalesOrderNumber eq '{2}' and exp_linenumber eq {3} &cross-company=true ", _context.AxIdentifier.WebServiceServer, ODataText(this.CompanyName), ODataText(_salesId), SalesLineNumber);
            string textResponse = JsonHttpClient.GetData(uri, _context.DynamicServiceContext.UsedOAuthHeader);

            existingSalesLine = GetJsonValuesFromArray(textResponse, "SalesOrderLineNumber");

            if (existingSalesLine.Any())
            {
                var lineSeqArr = existingSalesLine
                    .Select((val, x) => new { val, x })
                    .ToArray();

                foreach(var v in lineSeqArr)
                {
                    // EntityId, not _salesId, is passed as the order number; the line number comes
                    // back from the service as text and is parsed to int.
                    this.SaveLineDetailsInBatch(_context, _doorIdvals, int.Parse(v.val), EntityId);
                }

            }
                       
        }

        #endregion

        #region SalesLinesInventoryLotID

        /// <summary>
        /// Returns a comma separated string.  First value is inventory lot id, second is the SalesOrderLineNumber
        /// </summary>
        public string GetSalesLineInventoryLotId(AxContext _context, string _salesId, string _recordId)
        {
            // Same line number rule as GetSalesLineDetails: LineItemId + 1.
            int SalesLineNumber = this.saveContextG.LineItemId + 1;

            string uri = string.Format("https://{0}/data/ExpSalesOrderLines?$top=1&$filter=dataAreaId eq '{1}' and SalesOrderNumber eq '{2}' and exp_recordid eq '{3}' and exp_linenumber eq {4} &$select=InventoryLotId,SalesOrderLineNumber&cross-company=true", _context.AxIdentifier.WebServiceServer, ODataText(this.CompanyName), ODataText(_salesId), ODataText(_recordId), SalesLineNumber);
            string textResponse = JsonHttpClient.GetData(uri, _context.DynamicServiceContext.UsedOAuthHeader);

            JObject o = JObject.Parse(textResponse);

            Log.WriteDiagIf(2, string.Format("JTEXT {0}", o));

            try
            {
                textResponse = (string)o["value"][0]["InventoryLotId"];
                // Result is "lot,line", for example "LOT000123,3"; ProcessConfigLines splits on
                // the comma.
                textResponse = textResponse + "," + (string)o["value"][0]["SalesOrderLineNumber"];
            }
            catch
            {
                // A missing row gives an empty string, which ProcessConfigLines treats as no sales
                // line and skips.
                textResponse = string.Empty;

                Log.WriteDiagIf(1, "Could not parse json for Sales Line Inventory Lot Id.");
            }

            return textResponse;
        }

        #endregion

        #region SaveMaterialCutListInBatch

        /// <summary>
        /// Replaces the material cut list of one sales line, keyed by the inventory lot id, by
        /// sending deletes and inserts in one batch request.
        /// </summary>
        public void SaveMaterialCutListInBatch(AxContext _context, string _inventoryLotId, List<cutListCat> _cutListCats)
        {
            string baseURL = "https://" + _context.AxIdentifier.WebServiceServer + "/data/";
            string dataEntityName = "SalesLineMaterialCutLists";

            string batchGuid = string.Format("batch_{0}", Guid.NewGuid());
            string changesetDeleteGuid = string.Format("changeset_{0}", Guid.NewGuid());
            string changesetInsertGuid = string.Format("changeset_{0}", Guid.NewGuid());

            MultipartContent batchContent = new MultipartContent("mixed", batchGuid);
            MultipartContent changesetContentInsert = new MultipartContent("mixed", changesetInsertGuid);
            MultipartContent changesetContentDelete = new MultipartContent("mixed", changesetDeleteGuid);

            List<string> existingSeqNum = new List<string>();

          
            try
            {
                // Retreive existing SeqNum values so we may delete later.
                
                string deleteCutlist = JsonHttpClient.GetData(baseURL + dataEntityName + "?$filter=InventTransId eq '" + ODataText(_inventoryLotId) + "' and dataAreaId eq '" + ODataText(this.CompanyName) + "'&$select=SeqNum&cross-company=true", _context.DynamicServiceContext.UsedOAuthHeader);
                Log.WriteDiagIf(2, "getSeqNum call response: " + deleteCutlist);
                existingSeqNum = GetJsonValuesFromArray(deleteCutlist, "SeqNum");
            
                if (existingSeqNum.Any())
                {
                    var seqNumArr = existingSeqNum
                        .Select((val, x) => new { val, x })
                        .ToArray();

                    foreach (var seqNum in seqNumArr)
                    {
                        // SeqNum is URL-encoded with HttpUtility.UrlEncode instead of ODataText,
                        // so for example a space becomes + rather than %20.
                        string deleteUrl = baseURL + dataEntityName + "(InventTransId='" + ODataText(_inventoryLotId) + "',SeqNum='" + System.Web.HttpUtility.UrlEncode(seqNum.val) + "',dataAreaId='" + ODataText(this.CompanyName) + "')?cross-company=true";
                        changesetContentDelete.Add(JsonHttpClient.CreateHttpMessageContent(HttpMethod.Delete, deleteUrl, seqNum.x, ""));
                    }
                    // The delete changeset is added to the batch first, so deletes come before the
                    // inserts in the request.
                    batchContent.Add(changesetContentDelete);
                }
            }
            catch
            {
                Log.WriteDiagIf(1, "Error retrieving existing sequences");
            }
            
            //create configurations
            int i = 0;

            _cutListCats.ForEach(cl =>
            {
                // Rows missing either the parent item or the item are skipped and do not use up a
                // request number.
                if (!string.IsNullOrWhiteSpace(cl.ParentItemId) && !string.IsNullOrWhiteSpace(cl.ItemId))
                {
                    Log.WriteDiagIf(2, "SalesId = " + cl.SalesId + ", ItemId = " + cl.ParentItemId );

                    i++;

                    string dataJson = "{\"dataAreaId\": " + JsonText(this.CompanyName) + "," +
                                            "\"InventTransId\": " + JsonText(_inventoryLotId) + "," +
                                            "\"HorizontalLeftEnd\": " + JsonText(cl.HorLeftEnd) + "," +
                                            "\"Finish\": " + JsonText(cl.Finish) + "," +
                                            "\"Modification\": " + JsonText(cl.Modification) + "," +
                                            "\"HorizontalRightEnd\": " + JsonText(cl.HorRightEnd) + "," +
                                            "\"Elevation\": " + JsonText(cl.Elevation) + "," +
                                            "\"Handing\": " + JsonText(cl.Handing) + "," +
                                            "\"Length\": " + Convert.ToString(cl.Lenght, CultureInfo.InvariantCulture) + "," +
                                            "\"Position\": " + JsonText(cl.Position) + "," +
                                            "\"SalesId\": " + JsonText(cl.SalesId) + "," +
                                            "\"Description\": " + JsonText(cl.Description) + "," +
                                            "\"ItemId\": " + JsonText(cl.ItemId) + "," +
                                            "\"Qty\": " + Convert.ToString(cl.Qty, CultureInfo.InvariantCulture) + "," +
                                            "\"BomYield\": " + Convert.ToString(cl.BomYield, CultureInfo.InvariantCulture) + "}";


                    changesetContentInsert.Add(JsonHttpClient.CreateHttpMessageContent(HttpMethod.Post, baseURL + dataEntityName, i, dataJson));
                }
            });

            try
            {
                // When no row qualifies, the batch, deletes included, is not sent, so the old cut
                // list stays.
                if (i > 0)
                {
                    batchContent.Add(changesetContentInsert);

                    string jsonInsertReponse = JsonHttpClient.SendBatchRequestAsync(batchContent, baseURL, _context.DynamicServiceContext.UsedOAuthHeader);
                    Log.WriteDiagIf(2, "Attribute create call response: " + jsonInsertReponse);
                }
            }
            catch
            {
                Log.WriteDiagIf(1, "Error in SaveMaterialCutListInBatch");
            }             
            
        }

        #endregion

        #region GetProductVariantNumber

        /// <summary>
        /// Returns the product variant number
        /// </summary>
        public string GetProductVariantNumber(AxContext _context, string itemId , string configId )
        {

            // $top=1 limits the reply to one row, whatever the number of matches.
            string uri = "https://" + _context.AxIdentifier.WebServiceServer + "/data/ReleasedProductVariants?$top=1&$filter=dataAreaId eq '" + ODataText(this.CompanyName) + "' and ProductMasterNumber eq '" + ODataText(itemId) + "' and ProductConfigurationId eq '" + ODataText(configId) + "'&$select=ProductVariantNumber&cross-company=true";
            string textResponse = JsonHttpClient.GetData(uri, _context.DynamicServiceContext.UsedOAuthHeader);

            JObject o = JObject.Parse(textResponse);
            
            try
            {
                textResponse = (string)o["value"][0]["ProductVariantNumber"];
            }
            catch
            {
                // No matching variant gives an empty string, which later calls then use as the
                // variant number filter.
                textResponse = string.Empty;
                Log.WriteDiagIf(1, "Could not parse json for product variant number.");
            }

            return textResponse;
        }

        #endregion

        #region HelperMethods

        /// <summary>
        /// Collects one named property from every row of an OData response's value array, keeping
        /// row order; each value is read as a string.
        /// </summary>
        public static List<string> GetJsonValuesFromArray(string jsonData, string attributeName)
        {
            List <string> jsonDataAttribute = new List<string>();

            JObject o = JObject.Parse(jsonData);            

            // Expects the standard OData collection shape { "value": [ ... ] }.
            JArray values = (JArray)o["value"];

            foreach (var result in values.Children())
            {
                // The property is found by exact, case-sensitive name.
                string oDataRows = (string)(result.Children<JProperty>()
                                                       .FirstOrDefault(x => x.Name == attributeName)).Value;

                jsonDataAttribute.Add(oDataRows);
            }

            return jsonDataAttribute;
        }

        /// <summary>
        /// Returns a complete JSON string literal with quotes and escaping, for example Ab"c
        /// becomes "Ab\"c"; null gives "".
        /// </summary>
        private static string JsonText(string value)
        {
            return Newtonsoft.Json.JsonConvert.ToString(value ?? string.Empty);
        }

        /// <summary>
        /// Doubles single quotes, as OData string literals require, then percent-encodes the result
        /// for the URL; for example O'Neil becomes O''Neil before encoding, and a space becomes
        /// %20.
        /// </summary>
        private static string ODataText(string value)
        {
            return Uri.EscapeDataString((value ?? string.Empty).Replace("'", "''"));
        }
        #endregion

        #region AfterSaveToAx
        /// <summary>
        /// Entry point for the extra ERP writes, run only after a successful save; the order of the
        /// steps below matters.
        /// </summary>
        public override void AfterSaveToAx(AxContext axContext, bool successful, string xmlConfiguration, ISaveContext saveContext)
        {
            if (successful)
            {
                Log.WriteDiagIf(1, "Starting AfterSaveToAX.");

                // Null-conditional reads leave EntityId null and IsSalesOrder false when the
                // context parts are missing.
                this.EntityId = axContext?.DynamicServiceContext?.EntityIdentifier?.Id;
                IsSalesOrder = axContext?.AxEntity?.ObjectType == MSAxConfigurableType.SalesOrder;

                // Only logs whether an OAuth header exists, never the header itself.
                Log.WriteDiagIf(1, "Used OAuth Header: " + (axContext?.DynamicServiceContext?.UsedOAuthHeader != null ? "set" : "not set"));

                var sw = Stopwatch.StartNew();
                // The configurator line id picks the line item in the XML, and it also sets the
                // sales line number the lookups use later.
                ExtractLineXml(axContext, xmlConfiguration, saveContext.LineItemId);
                sw.Stop();
                Log.WriteDiagIf(2, string.Format("ExtractLineXml time: {0}", sw.ElapsedMilliseconds));

                // Must happen before ProcessConfigLines, whose sales line lookups read
                // saveContextG.LineItemId.
                saveContextG = saveContext;

                ProcessConfigLines(axContext);

                // UpdateNotes is raised during ProcessConfigLines, so notes are handled only after
                // every line is processed.
                if (UpdateNotes)
                {
                    UpdateNotesInDfo(axContext);
                }

                // The base class is called only on the success path, after the custom writes.
                base.AfterSaveToAx(axContext, successful, xmlConfiguration, saveContext);

                Log.WriteDiagIf(1, "End AfterSaveToAX.");
            }
            else
            {
                // A failed save skips all ERP writes and the base AfterSaveToAx call.
                Log.WriteDiagIf(1, "Save to AX was not successful. Bypassing AfterSaveToAX.");
            }
        }
        #endregion

        #region BeforeCreateEntity
        /// <summary>
        /// Leaves the cancel decision entirely to the base class.
        /// </summary>
        public override void BeforeCreateEntity(AxContext axContext, string xmlConfiguration, out bool cancel)
        {
            base.BeforeCreateEntity(axContext, xmlConfiguration, out cancel);
        }
        #endregion

        #region AfterCreateEntity
        public override void AfterCreateEntity(AxContext axContext, bool successful, string xmlConfiguration)
        {

        }
        #endregion

        #region ValidateEntity
        /// <summary>
        /// Validation is fully delegated, and the base class sets validationResult.
        /// </summary>
        public override void ValidateEntity(AxContext axContext, string xmlConfiguration, out ValidationResult validationResult)
        {
            base.ValidateEntity(axContext, xmlConfiguration, out validationResult);
        }
        #endregion

        #region Begin
        public override void Begin()
        {
            base.Begin();
        }
        #endregion

        #region End
        public override void End()
        {
            base.End();
        }
        #endregion

        /// <summary>
        /// Extension data and the cancel flag come straight from the base class.
        /// </summary>
        public override ConfigExtensionDataBase GetExtensionData(XPathNavigator lineItem, SaveContext saveContext, out bool cancel)
        {
            return base.GetExtensionData(lineItem, saveContext, out cancel);
        }

        /// <summary>
        /// Before-save handling, including the cancel value, is left to the base class.
        /// </summary>
        public override void BeforeSave(string xmlConfiguration, SaveContext saveContext, out bool cancel)
        {
            if (saveContext.IsNewConfiguration)
            {
            }

            base.BeforeSave(xmlConfiguration, saveContext, out cancel);
        }

        /// <summary>
        /// After-save handling is left to the base class, for both successful and failed saves.
        /// </summary>
        public override void AfterSave(bool successful, string xmlConfiguration, SaveContext saveContext)
        {
            if (successful)
            {
            }

            base.AfterSave(successful, xmlConfiguration, saveContext);
        }
    }
}
