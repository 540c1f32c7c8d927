/*
 * Builds one configured order line from a configurator XML element. The constructor reads the
 * line's id and series, collects line-usage properties into LineProperties, and takes well-known
 * values such as item, config id and image URL from them. For sales orders it also gathers door
 * ids, variant descriptions, shop-drawing properties from fixed categories, cut-list and
 * config-table entries and glass sub-assembly items, then fills the predeclared attribute lists by
 * matching property ids. InitExtensionAttributes has to run before that matching, because matching
 * only sets values on entries it registered. When a shape image is requested, ImageHandler renders
 * it to an EPS file in a folder read from app settings and can move it to a second folder.
 */
using Newtonsoft.Json;
using AxIntegratorExtension.Parameters;
using AxIntegratorExtension.Utility;
using Experlogix.Common.Utility;
using Experlogix.MPC.Common.Imaging;
using ImageMagick;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using System.Xml.XPath;
using Experlogix.Core.Utility;

namespace AxIntegratorExtension.Models
{
    /// <summary>
    /// Holds the parsed data for one line. All the lists are public fields created empty for each
    /// instance and filled by the constructor below, so an instance is fully populated once
    /// construction returns.
    /// </summary>
    public class ConfigLine
    {
        public int LineId { get; set; }
        public string EntityId { get; set; }
        public bool IsSalesOrder { get; set; }
        public string ItemId { get; set; }
        public string ConfigId { get; set; }
        public string PurchGlassItemId { get; set; }
        /// <summary>
        /// Used in the image file name in place of ConfigId when ConfigId is blank.
        /// </summary>
        public string Exp_OrderIndex { get; set; }
        /// <summary>
        /// Set only for sales orders, to the rid of the last option in the first line-usage
        /// category.
        /// </summary>
        public string Exp_RecordId { get; set; }
        /// <summary>
        /// PrintShape and AGNDrawing default to "No" when the property is absent. Only the exact,
        /// case-sensitive value "Yes" in either one triggers image rendering.
        /// </summary>
        public string PrintShape { get; set; }
        public string AGNDrawing { get; set; }
        public string SeriesId { get; set; }
        /// <summary>
        /// True exactly when ConfigId is non-blank.
        /// </summary>
        public bool IsProductMaster { get; set; }
        public bool HasNotes { get; set; }
        public string ProductVariantNumber { get; set; }
        public string ImageUrl { get; set; }
        /// <summary>
        /// Entries come from InitExtensionAttributes. For sales orders their values are taken from
        /// LineProperties, and the EdgeDim and ShapeDim entries can then be overwritten by the
        /// 20-character split.
        /// </summary>
        public List<ExtensionAttribute> ExtensionAttributes = new List<ExtensionAttribute>();
        /// <summary>
        /// A smaller attribute set whose values are matched only when a sales-order line has at
        /// least one glass sub-assembly item. Otherwise the entries keep the values they were
        /// constructed with.
        /// </summary>
        public List<ExtensionAttribute> ExtensionAttributesOB = new List<ExtensionAttribute>();
        /// <summary>
        /// Matched against ShopDrawingProperties rather than LineProperties.
        /// </summary>
        public List<ExtensionAttribute> ShopDrawingAttributes = new List<ExtensionAttribute>();
        public List<ConfigProperty> LineProperties = new List<ConfigProperty>();
        /// <summary>
        /// Collected from several fixed categories in scan order. The same id can appear more than
        /// once, and the first occurrence wins when attributes are matched.
        /// </summary>
        public List<ShopDrawingProperties> ShopDrawingProperties = new List<ShopDrawingProperties>();
        public List<cutListCat> CutListCats = new List<cutListCat>();
        public List<CnfgTableCat> CnfgTableCats = new List<CnfgTableCat>();
        /// <summary>
        /// Item numbers of glass panes, with duplicates removed after collection.
        /// </summary>
        public List<string> GlassSubAssyItems = new List<string>();
        public List<DoorId> DoorIdVals = new List<DoorId>();
        public List<VariantDescription> VarianDescriptionVals = new List<VariantDescription>();

        /// <summary>
        /// These static settings are read from app settings once, when the type is first
        /// initialised, and are shared by every instance until reassigned. ImageHandler writes
        /// under ImageFolderPath. When ImageCopyOrMove is true it moves the file to
        /// ImageFolderPathDest. Instance is the first segment of every image file name.
        /// </summary>
        public static string ImageFolderPath { get; set; } = Parameters.Parameters.GetAppSetting("ImageFolder");
        public static string ImageFolderPathDest { get; set; } = Parameters.Parameters.GetAppSetting("ImageFolderDest");
        public static string Instance { get; set; } = Parameters.Parameters.GetAppSetting("Instance");
        public static bool ImageCopyOrMove { get; set; } = Parameters.Parameters.GetAppSettingBool("ImageCopyOrMove");

        /// <summary>
        /// configXml must carry an integer id attribute. int.Parse throws on a missing (null) or
        /// non-numeric value, so construction fails before any list is filled. _entityId is stored
        /// and passed into every cut-list and config-table entry created below.
        /// </summary>
        public ConfigLine (XElement configXml, string _entityId, bool _isSalesOrder)
        {
            Log.WriteDiagIf(2, "Starting ConfigLine add.");
            LineId = int.Parse(configXml?.Attribute("id")?.Value);
            // Falls back to an empty string when the attribute is missing.
            SeriesId = configXml?.Attribute("seriesid")?.Value ?? string.Empty;

            EntityId = _entityId;
            IsSalesOrder = _isSalesOrder;
            // Must come before the matching steps below. They only assign values to registered
            // entries and use Single lookups that throw when no entry matches.
            InitExtensionAttributes();

            // Reads only property children of options inside categories with usage L. Pairs with a
            // blank id or a blank value are skipped, so a blank property looks the same as a
            // missing one to the lookups below.
            foreach (var lineProp in configXml.XPathSelectElements("category[@usage='L']/option/property"))
            {
                var defId = lineProp?.Attribute("id")?.Value.ToString() ?? string.Empty;
                var value = lineProp?.Value.ToString() ?? string.Empty;

                if (!string.IsNullOrWhiteSpace(defId) && !string.IsNullOrWhiteSpace(value))
                {
                    LineProperties.Add(new ConfigProperty(defId, value));
                }
            }
            // Each lookup takes the first property with the given id, or the fallback when none
            // exists. Example: with no PrintShape property, PrintShape becomes "No". With
            // ERP_ConfigID "C-12", ConfigId is "C-12" and IsProductMaster becomes true.
            ItemId = LineProperties.FirstOrDefault(o => o.ExpPropId == "ERP_ItemNo")?.ExpPropValue ?? string.Empty;
            ConfigId = LineProperties.FirstOrDefault(o => o.ExpPropId == "ERP_ConfigID")?.ExpPropValue ?? string.Empty;
            PurchGlassItemId = LineProperties.FirstOrDefault(o => o.ExpPropId == "PurchGlassItemId")?.ExpPropValue ?? string.Empty;
            IsProductMaster = !string.IsNullOrWhiteSpace(ConfigId);
            ImageUrl = LineProperties.FirstOrDefault(o => o.ExpPropId == "ShapeUrl")?.ExpPropValue ?? string.Empty;
            PrintShape = LineProperties.FirstOrDefault(o => o.ExpPropId == "PrintShape")?.ExpPropValue ?? "No";
            AGNDrawing = LineProperties.FirstOrDefault(o => o.ExpPropId == "AGNDrawing")?.ExpPropValue ?? "No";
            Exp_OrderIndex = LineProperties.FirstOrDefault(o => o.ExpPropId == "Exp_orderindex")?.ExpPropValue ?? string.Empty;
            // Blank values were already dropped, so this is true whenever an ERP_Note property was
            // collected.
            HasNotes = !string.IsNullOrWhiteSpace(LineProperties.FirstOrDefault(o => o.ExpPropId == "ERP_Note")?.ExpPropValue);

            // Everything in this block runs only for sales orders. For other lines, every list
            // except LineProperties stays empty and the attribute entries keep their constructed
            // values.
            if (IsSalesOrder)
            {
                Log.WriteDiagIf(2, "Starting add to Door Id");
                // Creates one DoorId per OPT_DoorID option, in document order, across all
                // categories whose id starts with S_DoorID.
                var doorIdSelecs = configXml.XPathSelectElements("category[starts-with(@id,'S_DoorID')]/option[@id='OPT_DoorID']");
                if (doorIdSelecs == null) { }
                else doorIdSelecs.ForEach(d =>
                {
                    DoorIdVals.Add(new DoorId(d));
                });
                Log.WriteDiagIf(2, "Finished add to Door Id");
                Log.WriteDiagIf(2, "START CREATE LIST VARIANT DESCRIPTION");
                // Each option of the DFO_VariantDesc category becomes one VariantDescription.
                var vardescriptionSelecs = configXml.XPathSelectElements("category[@id='DFO_VariantDesc']/option");
                Log.WriteDiagIf(2, string.Format("S1- VardescriptionOpt: {0}", vardescriptionSelecs));
                if (vardescriptionSelecs.Any())
                {
                    if (vardescriptionSelecs == null) { }
                    else vardescriptionSelecs.ForEach(vs =>
                    {
                        VarianDescriptionVals.Add(new VariantDescription(vs));
                    });
                }
                Log.WriteDiagIf(2, "END CREATE LIST VARIANT DESCRIPTION");
                Log.WriteDiagIf(2, "Starting add to Cover properties");
                // The blocks from here through the bottom properties append to
                // ShopDrawingProperties in a fixed order: Calcs, frame, enter-by, door, door type,
                // wood species, hardware, special elevation notes, sidelite, then shop-drawing
                // dims. Matching takes the first hit, so an id found in an earlier category wins
                // over the same id found later. Every double quote in a value is replaced by a
                // space, so 36" is stored as "36 ".
                foreach (var coverProp in configXml.XPathSelectElements("category[@id='Calcs']/option/property"))
                {
                    var coverId = coverProp?.Attribute("id")?.Value.ToString() ?? string.Empty;
                    var coverPropValue = coverProp?.Value.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(coverId) && !string.IsNullOrWhiteSpace(coverPropValue))
                    {
                        ShopDrawingProperties.Add(new ShopDrawingProperties(coverId, coverPropValue.Replace('"', ' ')));
                    }
                }
                Log.WriteDiagIf(2, "Finished add to Cover properties");

                Log.WriteDiagIf(2, "Starting add to Frame properties");
                foreach (var frameProp in configXml.XPathSelectElements("category[@id='OE_Frame']/option/property"))
                {
                    var frameId = frameProp?.Attribute("id")?.Value.ToString() ?? string.Empty;
                    var frameValue = frameProp?.Value.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(frameId) && !string.IsNullOrWhiteSpace(frameValue))
                    {
                        ShopDrawingProperties.Add(new ShopDrawingProperties(frameId, frameValue.Replace('"', ' ')));
                    }
                }
                Log.WriteDiagIf(2, "Finished add to Frame properties");

                Log.WriteDiagIf(2, "Starting add to Enter by");
                // Stores option descriptions under the fixed id OE_EnterBy instead of a property
                // id, reading only options whose id starts with ENTBY. If several match, all are
                // appended but only the first is used when attributes are matched.
                foreach (var enterByDesc in configXml.XPathSelectElements("category[@id='S_EnterByType']/option[starts-with(@id,'ENTBY')]/description"))
                {
                    var enterById = "OE_EnterBy";
                    var enterByValue = enterByDesc?.Value.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(enterById) && !string.IsNullOrWhiteSpace(enterByValue))
                    {
                        ShopDrawingProperties.Add(new ShopDrawingProperties(enterById, enterByValue.Replace('"', ' ')));
                    }
                }
                Log.WriteDiagIf(2, "Finished add to Enter by");

                Log.WriteDiagIf(2, "Starting add to Door properties");
                foreach (var doorProp in configXml.XPathSelectElements("category[@id='OE_Door']/option/property"))
                {
                    var doorId = doorProp?.Attribute("id")?.Value.ToString() ?? string.Empty;
                    var doorValue = doorProp?.Value.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(doorId) && !string.IsNullOrWhiteSpace(doorValue))
                    {
                        ShopDrawingProperties.Add(new ShopDrawingProperties(doorId, doorValue.Replace('"', ' ')));
                    }
                }
                Log.WriteDiagIf(2, "Finished add to Door properties");

                Log.WriteDiagIf(2, "Starting add to Door Type");
                // Same pattern as enter-by: descriptions of options whose id starts with DRTYPE
                // are stored under OE_DoorType.
                foreach (var doorDesc in configXml.XPathSelectElements("category[@id='S_DoorType']/option[starts-with(@id,'DRTYPE')]/description"))
                {
                    var doorId = "OE_DoorType";
                    var doorValue = doorDesc?.Value.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(doorId) && !string.IsNullOrWhiteSpace(doorValue))
                    {
                        ShopDrawingProperties.Add(new ShopDrawingProperties(doorId, doorValue.Replace('"', ' ')));
                    }
                }
                Log.WriteDiagIf(2, "Finished add to Door Type");

                Log.WriteDiagIf(2, "Starting add to Wood Species");
                // Descriptions of options whose id starts with Wood are stored under
                // OE_WoodSpecies.
                foreach (var woodSpecies in configXml.XPathSelectElements("category[@id='S_WoodSpecies']/option[starts-with(@id,'Wood')]/description"))
                {
                    var woodSpeciesId = "OE_WoodSpecies";
                    var woodSpeciesValue = woodSpecies?.Value.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(woodSpeciesId) && !string.IsNullOrWhiteSpace(woodSpeciesValue))
                    {
                        ShopDrawingProperties.Add(new ShopDrawingProperties(woodSpeciesId, woodSpeciesValue.Replace('"', ' ')));
                    }
                }
                Log.WriteDiagIf(2, "Finished add to Wood Species");

                Log.WriteDiagIf(2, "Starting add to Hardware properties");
                foreach (var hwProp in configXml.XPathSelectElements("category[@id='OE_Hardware']/option/property"))
                {
                    var hwId = hwProp?.Attribute("id")?.Value.ToString() ?? string.Empty;
                    var hwValue = hwProp?.Value.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(hwId) && !string.IsNullOrWhiteSpace(hwValue))
                    {
                        ShopDrawingProperties.Add(new ShopDrawingProperties(hwId, hwValue.Replace('"', ' ')));
                    }
                }
                Log.WriteDiagIf(2, "Finished add to Hardware properties");

                Log.WriteDiagIf(2, "Starting add to Special Elevation Notes");
                // Only SpecElevNote properties are read, and all of them are stored under the
                // single id OE_SpecElevNotes.
                foreach (var sElevProp in configXml.XPathSelectElements("category[@id='S_SpecElevNotes']/option/property[@id='SpecElevNote']"))
                {
                    var sElevId = "OE_SpecElevNotes";
                    var sElevValue = sElevProp?.Value.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(sElevId) && !string.IsNullOrWhiteSpace(sElevValue))
                    {
                        ShopDrawingProperties.Add(new ShopDrawingProperties(sElevId, sElevValue.Replace('"', ' ')));
                    }
                }
                Log.WriteDiagIf(2, "Finished add to Special Elevation Notes");

                Log.WriteDiagIf(2, "Starting add to Sidelite properties");
                foreach (var liteProp in configXml.XPathSelectElements("category[@id='OE_Sidelite']/option/property"))
                {
                    var liteId = liteProp?.Attribute("id")?.Value.ToString() ?? string.Empty;
                    var liteValue = liteProp?.Value.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(liteId) && !string.IsNullOrWhiteSpace(liteValue))
                    {
                        ShopDrawingProperties.Add(new ShopDrawingProperties(liteId, liteValue.Replace('"', ' ')));
                    }
                }
                Log.WriteDiagIf(2, "Finished add to Sidelite properties");

                Log.WriteDiagIf(2, "Starting add to Bottom properties");
                foreach (var btmProp in configXml.XPathSelectElements("category[@id='S_ShopDwgDims']/option/property"))
                {
                    var btmId = btmProp?.Attribute("id")?.Value.ToString() ?? string.Empty;
                    var btmValue = btmProp?.Value.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(btmId) && !string.IsNullOrWhiteSpace(btmValue))
                    {
                        ShopDrawingProperties.Add(new ShopDrawingProperties(btmId, btmValue.Replace('"', ' ')));
                    }
                }
                Log.WriteDiagIf(2, "Finished add to Bottom properties");

                // Each shop-drawing attribute receives the value of the first collected property
                // with the same ExpPropId, or an empty string when none matched.
                ShopDrawingAttributes?.ForEach(e =>
                {
                    var lv = ShopDrawingProperties.Where(p => p.ExpPropId == e.ExpPropId).FirstOrDefault();
                    e.ExpPropValue = (lv != null) ? lv.ExpPropValue : "";
                });
                Log.WriteDiagIf(2, "Starting add to Material Cut List");
                // Runs once per option of the first line-usage category and overwrites each time,
                // so the last option's rid wins. Example: options with rid 4 then 7 leave "7". An
                // option without a rid resets the value to empty.
                configXml.XPathSelectElements("category[@usage='L'][1]/option")?.ForEach(recId =>
                {
                    Exp_RecordId = recId?.Attribute("rid")?.Value.ToString() ?? string.Empty;
                });
                // Cut-list categories are taken first from the line items of the first
                // childconfigs element. Top-level CL_ categories are used only when that search
                // finds none, so the two sources are never combined.
                var cutlistCats = configXml.XPathSelectElements("childconfigs[1]/lineitem/category[starts-with(@id,'CL_')]");
                if (!cutlistCats.Any())
                {
                    cutlistCats = configXml.XPathSelectElements("category[starts-with(@id,'CL_')]");
                }
                if (cutlistCats == null) { }
                else cutlistCats.ForEach(cl =>
                {
                    // Only options whose id starts with CL_ become entries, each tagged with
                    // EntityId.
                    var cutlistOpts = cl.XPathSelectElements("option[starts-with(@id,'CL_')]");
                    if (cutlistOpts == null) return;
                    cutlistOpts.ForEach(props =>
                    {
                        CutListCats.Add(new cutListCat(props, this.EntityId));
                    });
                });
                Log.WriteDiagIf(2, "Finished add to Material Cut List");

                Log.WriteDiagIf(2, "Starting add to cnfgTableList");

                // Every option under a category whose id starts with CnfgTable becomes one
                // CnfgTableCat tagged with EntityId.
                var cnfgTble = configXml.XPathSelectElements("category[starts-with(@id,'CnfgTable')]");
                if (cnfgTble == null) { }
                else cnfgTble.ForEach(c =>
                {
                    var option = c.XPathSelectElements("option");
                    if (option == null) return;
                    option.ForEach(opt =>
                    {
                        CnfgTableCats.Add(new CnfgTableCat(opt, this.EntityId));
                    });
                });
                Log.WriteDiagIf(2, "Finished add to cnfgTableList");

                Log.WriteDiagIf(2, "Starting add to GlassSubAssyItems");
                // Reads the ERP_ItemNo property of every option whose id starts with A_GlassPane,
                // in any direct child category. Blank item numbers are skipped.
                var glassPanes = configXml.XPathSelectElements("category/option[starts-with(@id,'A_GlassPane')]/property[@id='ERP_ItemNo']");
                if (glassPanes == null) { }
                else glassPanes.ForEach(c =>
                {
                    var item = c?.Value.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(item))
                    {
                        GlassSubAssyItems.Add(item);
                    }
                });

                // Removes duplicates only when the list has items; an empty list is kept as is.
                // Whether any items remain decides below whether ExtensionAttributesOB is matched.
                GlassSubAssyItems = (!(GlassSubAssyItems.Any()))? GlassSubAssyItems : GlassSubAssyItems?.Distinct().ToList();

                Log.WriteDiagIf(2, "Finished add to GlassSubAssyItems");

                // Same matching rule as for shop-drawing attributes, but against LineProperties:
                // first match or an empty string. An entry whose ExpPropId is empty can never
                // match, because blank ids were skipped when LineProperties was built.
                ExtensionAttributes?.ForEach(e =>
                {
                    var lv = LineProperties.Where(p => p.ExpPropId == e.ExpPropId).FirstOrDefault();
                    e.ExpPropValue = (lv != null) ? lv.ExpPropValue : "";
                });

                // A value longer than 20 characters is split in two. Left(20) goes to the EdgeDim1
                // entry, and Right of the remaining length goes to EdgeDim2. Example: for a
                // 26-character value whose Left(20) yields 20 characters, Right is asked for 26 −
                // 20 = 6. Values of 20 characters or fewer are left alone. Single throws unless
                // exactly one entry matches each lookup, which the pairs in
                // InitExtensionAttributes must keep true.
                if (ExtensionAttributes.Single(x => x.ExpPropId == "XOPT_EDGE").ExpPropValue.Length > 20)
                {
                    string edgeValue = ExtensionAttributes.Single(x => x.ExpPropId == "XOPT_EDGE").ExpPropValue;

                    string edgeValue1 = edgeValue.Left(20);
                    string edgeValue2 = edgeValue.Right(edgeValue.Length - edgeValue1.Length);
                    ExtensionAttributes.Single(x => x.AxExtensionProp == "EdgeDim1").ExpPropValue = edgeValue1;
                    ExtensionAttributes.Single(x => x.AxExtensionProp == "EdgeDim2").ExpPropValue = edgeValue2;

                }

                // Same split rule for XOPT_SHAPE, writing into ShapeDim1 and ShapeDim2.
                if (ExtensionAttributes.Single(x => x.ExpPropId == "XOPT_SHAPE").ExpPropValue.Length > 20)
                {
                    string shapeValue = ExtensionAttributes.Single(x => x.ExpPropId == "XOPT_SHAPE").ExpPropValue;

                    string shapeValue1 = shapeValue.Left(20);
                    string shapeValue2 = shapeValue.Right(shapeValue.Length - shapeValue1.Length);
                    ExtensionAttributes.Single(x => x.AxExtensionProp == "ShapeDim1").ExpPropValue = shapeValue1;
                    ExtensionAttributes.Single(x => x.AxExtensionProp == "ShapeDim2").ExpPropValue = shapeValue2;

                }

                // The OB set is matched only when at least one glass sub-assembly item was found.
                if (GlassSubAssyItems.Any())
                {
                    ExtensionAttributesOB?.ForEach(e =>
                    {
                        var lv = LineProperties.Where(p => p.ExpPropId == e.ExpPropId).FirstOrDefault();
                        e.ExpPropValue = (lv != null) ? lv.ExpPropValue : "";
                    });
                }
                Log.WriteDiagIf(2, "End of ConfigLine add.");
            }

            // Runs for every line, sales order or not, when ImageUrl is non-blank and either flag
            // is exactly "Yes". Any exception from ImageHandler, including one caused by a URL
            // without '?', is logged at level 1, and construction still completes.
            if (!string.IsNullOrWhiteSpace(ImageUrl) && (PrintShape == "Yes" || AGNDrawing == "Yes"))
            {
                try
                {
                    // Joins Instance, EntityId, ItemId and ConfigId (or Exp_OrderIndex when
                    // ConfigId is blank) with underscores, then turns every dot into an
                    // underscore. Example: "PRD", "SO1", "AB.5", a blank ConfigId and order index
                    // "3" give "PRD_SO1_AB_5_3".
                    var imagepath = Instance +"_"+ EntityId +"_"+ ItemId +"_"+ (string.IsNullOrWhiteSpace(ConfigId) ? Exp_OrderIndex : ConfigId);
                    var imageName = imagepath.Replace(".", "_");
                    ImageHandler(ImageUrl, imageName);

                }
                catch (Exception ex)
                {
                    Log.WriteDiagIf(1, $"Error with ImageHandler: {ex}");
                }
            }

            Log.WriteDiagIf(2, $"LineId: {LineId}, ItemId: {ItemId}, ConfigId: {ConfigId}");
        }

        /// <summary>
        /// Registers the fixed attribute pairs and is called once, from the constructor, before any
        /// matching. Renaming, removing or duplicating an id here changes what the constructor's
        /// Single lookups find, and they throw on zero or several matches.
        /// </summary>
        private void InitExtensionAttributes()
        {
            ExtensionAttributes.Add(new ExtensionAttribute("AirSpacer", "XOPT_SPACER"));
            ExtensionAttributes.Add(new ExtensionAttribute("Edge #", "XOPT_EDGENUM"));
            ExtensionAttributes.Add(new ExtensionAttribute("EdgeDim1", "XOPT_EDGE"));
            ExtensionAttributes.Add(new ExtensionAttribute("EdgeDim2", ""));
            ExtensionAttributes.Add(new ExtensionAttribute("Edge type", "XOPT_EDGETYPE"));
            ExtensionAttributes.Add(new ExtensionAttribute("Height (in)", "AGNHeightInch_Txt"));
            ExtensionAttributes.Add(new ExtensionAttribute("Height (mm)", "Calc_H_mm"));
            ExtensionAttributes.Add(new ExtensionAttribute("XHeight (mm)", "XOPT_XHEIGHT"));
            ExtensionAttributes.Add(new ExtensionAttribute("Shape #", "XOPT_SHAPENUM"));
            ExtensionAttributes.Add(new ExtensionAttribute("ShapeDim1", "XOPT_SHAPE"));
            ExtensionAttributes.Add(new ExtensionAttribute("ShapeDim2","" ));
            ExtensionAttributes.Add(new ExtensionAttribute("Sq. Ft", "XOPT_SQFT"));
            ExtensionAttributes.Add(new ExtensionAttribute("Weight", "UnitWeight"));
            ExtensionAttributes.Add(new ExtensionAttribute("Width (in)", "AGNWidthInch_Txt"));
            ExtensionAttributes.Add(new ExtensionAttribute("Width (mm)", "Calc_W_mm"));
            ExtensionAttributes.Add(new ExtensionAttribute("XWidth (mm)", "XOPT_XWIDTH"));

            // Repeats several of the main pairs but maps Sq. Ft to SqFt_Actual instead of
            // XOPT_SQFT.
            ExtensionAttributesOB.Add(new ExtensionAttribute("Height (in)", "AGNHeightInch_Txt"));
            ExtensionAttributesOB.Add(new ExtensionAttribute("Height (mm)", "Calc_H_mm"));
            ExtensionAttributesOB.Add(new ExtensionAttribute("XHeight (mm)", "XOPT_XHEIGHT"));
            ExtensionAttributesOB.Add(new ExtensionAttribute("Shape #", "XOPT_SHAPENUM"));
            ExtensionAttributesOB.Add(new ExtensionAttribute("Sq. Ft", "SqFt_Actual"));
            ExtensionAttributesOB.Add(new ExtensionAttribute("Width (in)", "AGNWidthInch_Txt"));
            ExtensionAttributesOB.Add(new ExtensionAttribute("Width (mm)", "Calc_W_mm"));
            ExtensionAttributesOB.Add(new ExtensionAttribute("XWidth (mm)", "XOPT_XWIDTH"));

            // For most pairs in this list both strings are identical. From the Handle_CL pair
            // onward, the two strings differ, for example Strike_TopOfStile2CL with
            // Strike_TopOfStileToCL_Txt.
            ShopDrawingAttributes.Add(new ExtensionAttribute("DFO_AlumFrameSys", "DFO_AlumFrameSys"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("DFO_AlumFrameFin", "DFO_AlumFrameFin"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("DFO_AlumDoorFin", "DFO_AlumDoorFin"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("DFO_DoorGlazing", "DFO_DoorGlazing"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("DFO_WoodDoorType", "DFO_WoodDoorType"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("DFO_WoodDoorFin", "DFO_WoodDoorFin"));

            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_ElevType", "OE_ElevType"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_EnterBy", "OE_EnterBy"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_CO_Width", "OE_CO_Width"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_CO_Height", "OE_CO_Height"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_WallDepth", "OE_WallDepth"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_Valance", "OE_Valance"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_AutoOp", "OE_AutoOp"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_SmokeRtg", "OE_SmokeRtg"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_StilePocketLen", "OE_StilePocketLen"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_StrikeTOSToCL", "OE_StrikeTOSToCL"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_S25Prep", "OE_S25Prep"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_StrikeTOFToCL", "OE_StrikeTOFToCL"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_ExactCut", "OE_ExactCut"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_RO_Width", "OE_RO_Width"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_RO_Height", "OE_RO_Height"));

            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_FrameFin", "OE_FrameFin"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_BarrierFree", "OE_BarrierFree"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_DoorType", "OE_DoorType"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_WoodSpecies", "OE_WoodSpecies"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_DoorDesc", "OE_DoorDesc"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_Handing", "OE_Handing"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_DoorGlassType", "OE_DoorGlassType"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_FSC", "OE_FSC"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_ExpTrailingEdge", "OE_ExpTrailingEdge"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_LeadLining", "OE_LeadLining"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_TopRailSize", "OE_TopRailSize"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_BtmRailSize", "OE_BtmRailSize"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_DoorLiteSize", "OE_DoorLiteSize"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_DoorLiteThk", "OE_DoorLiteThk"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_Vert_Stile", "OE_Vert_Stile"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_LockType", "OE_LockType"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_FloorToCLLock", "OE_FloorToCLLock"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_Cylinder", "OE_Cylinder"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_Handle", "OE_Handle"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_Indicator", "OE_Indicator"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_HardwareFin", "OE_HardwareFin"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_MechCloser", "OE_MechCloser"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_DoorBottom", "OE_DoorBottom"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_MagLock", "OE_MagLock"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_SpecElevNotes", "OE_SpecElevNotes"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_FloorToCLHandle", "OE_FloorToCLHandle"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_HandleBackset", "OE_HandleBackset"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_HandleTODToCL", "OE_HandleTODToCL"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_LockBackset", "OE_LockBackset"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_LockTODToCL", "OE_LockTODToCL"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_Synchro", "OE_Synchro"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_BoltLock", "OE_BoltLock"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_BattBackup", "OE_BattBackup"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_WaveSensor", "OE_WaveSensor"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_KeyFobs", "OE_KeyFobs"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_HardwareAdd", "OE_HardwareAdd"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_FunctionKeypad", "OE_FunctionKeypad"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_PushButton", "OE_PushButton"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_SoftCloser", "OE_SoftCloser"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_EverSlide", "OE_EverSlide"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_FESG", "OE_FESG"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_CaliADA", "OE_CaliADA"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_LiteConfig", "OE_LiteConfig"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_LeftLiteFrameW", "OE_LeftLiteFrameW"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_RightLiteFrameW", "OE_RightLiteFrameW"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_LiteGlassThk", "OE_LiteGlassThk"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("OE_SillType", "OE_SillType"));

            ShopDrawingAttributes.Add(new ExtensionAttribute("Handle_CL", "Handle_CL_Txt"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("Handle_Backset", "Handle_Backset_Txt"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("Hande_TopOfDoorToCL", "Hande_TopOfDoorToCL_Txt"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("Lock_FloorToCL", "Lock_FloorToCL_Txt"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("Lock_Backset", "Lock_Backset_Txt"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("Lock_TopOfDoorToCL", "Lock_TopOfDoorToCL_Txt"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("StilePocket_Length", "StilePocket_Length"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("Strike_TopOfStile2CL", "Strike_TopOfStileToCL_Txt"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("Strike_TopOfFrame2CL", "Strike_TopOfFrameToCL_Txt"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("S25_PrepDim", "S25_PrepDim"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("S25_PrepDim_L", "S25_PrepDim_L"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("S25_PrepDim_R", "S25_PrepDim_R"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("4VR", "4VR"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("Strike_TopOfDoorToCL", "Strike_TopOfDoorToCL"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("4VR_Txt", "4VR_Txt"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("StrikeTopOfDoor2CLTx", "Strike_TopOfDoorToCL_Txt"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("Midrail_TopofDoorToC", "Midrail_TopofDoorToCL_Txt"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("LeftDoor_LeftHangBr", "LeftDoor_LeftHangerBracket"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("LeftDoor_RightHangBr", "LeftDoor_RightHangerBracket"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("RightDoor_LeftHangBr", "RightDoor_LeftHangerBracket"));
            ShopDrawingAttributes.Add(new ExtensionAttribute("RightDoor_RightHanBr", "RightDoor_RightHangerBracket"));
        }

        /// <summary>
        /// Renders the image described by a URL and saves it as EPS. imageUrl must contain '?': the
        /// segment after the first '?' is read unconditionally, and a missing one throws
        /// IndexOutOfRangeException. Text after a second '?' is dropped by Split. Rendering errors
        /// reach the caller, while write and move errors are logged here.
        /// </summary>
        public void ImageHandler(string imageUrl, string imageName)
        {
            var stringSegments = imageUrl.Split('?');
            var path = stringSegments[0];
            var queryString = stringSegments[1];
            // Wraps the path and query in a System.Web HttpRequest with an empty file name. This
            // lets ImagingQuery.FromHttpRequest parse the query string as it would for an incoming
            // request.
            var httpReq = new HttpRequest(string.Empty, path, queryString);
            var imagingQuery = ImagingQuery.FromHttpRequest(httpReq);
            ImagingResult imgResult = ImagingRenderer.Render(imagingQuery, false, false);
            bool isSaved = false;
            // Uses only the first content of the first composition. First throws if either
            // collection is empty, and that exception reaches the caller. The using block disposes
            // the data stream.
            using (var stream = imgResult.Compositions.First().Contents.First().Data)
            {
                // Tells ImageMagick to read the image in sRGB with LZW compression.
                MagickReadSettings settings = new MagickReadSettings { ColorSpace = ColorSpace.sRGB, Compression = CompressionMethod.LZW };
                using (MagickImage image = new MagickImage(stream, settings))
                {
                    // Fills transparent areas with white before switching the output format to
                    // EPS.
                    image.ColorAlpha(MagickColors.White);
                    image.Format = MagickFormat.Eps;
                    Log.WriteDiagIf(2, "Image folder path: " + ImageFolderPath);
                    try
                    {
                        // The path is ImageFolderPath, a backslash and the name plus ".eps". A
                        // write failure is logged and leaves isSaved false, which skips the move
                        // below.
                        image.Write(ImageFolderPath + "\\" + imageName + ".eps");
                        isSaved = true;
                    }
                    catch (Exception ex)
                    {
                        Log.WriteDiagIf(1, $"Image write exception: {ex}");
                    }
                }
            }
            // Moves the file only after a successful write and when ImageCopyOrMove is true.
            // Otherwise the file stays in ImageFolderPath.
            if(isSaved && ImageCopyOrMove)
            {
                try
                {
                    // File.Move throws when the target already exists, so an older file with the
                    // same name is deleted first. A failure in either step is logged, and the
                    // written file stays where it was saved.
                    if (File.Exists(ImageFolderPathDest + "\\" + imageName + ".eps"))
                    {
                        File.Delete(ImageFolderPathDest + "\\" + imageName + ".eps");
                    }
                    File.Move(ImageFolderPath + "\\" + imageName + ".eps", ImageFolderPathDest + "\\" + imageName + ".eps");
                }
                catch(Exception ex)
                {
                    Log.WriteDiagIf(1, $"Error moving image file: {ex}");
                }
            }
        }
    }
}
