/*
 * Geocodes the records of one entity type: it reads each record's address fields, asks a REST
 * geocoding service for coordinates and writes latitude and longitude back to the record.
 * UpdateEntities runs the process off the UI thread. It resolves the entity's type code and
 * removes leftover helper plugin steps. It then loads the field mapping and registers a step with
 * a pre-image on the coordinate fields. After that it fetches the matching records and geocodes
 * them in parallel or one by one, then removes the step again. The mapping fields set by
 * SetGeoAttribute, the cached key in _bingId and the option set cache are shared by every later
 * call, so SetGeoAttribute must run before GetAllData, CreateLockModifiedOnStep, CreateImage and
 * GeocodeRecord. Every message and progress update reaches the form through Control.Invoke.
 */
using System;
using System.Xml;
using System.Text;
using System.Linq;
using System.ServiceModel;
using System.Globalization;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows.Forms.VisualStyles;
using System.Security.Cryptography;

namespace BingMapsUpdateTool
{
    /// <summary>
    /// One instance drives one update run for the form it was built with; the attribute names and
    /// types in its fields are filled by SetGeoAttribute and then read by the query, the geocoding
    /// and the plugin step registration.
    /// </summary>
    public class UpdateThreadClass
    {
        /// <summary>
        /// Attribute type keys read by GetAttributeValue; "string" is the default, and the
        /// configuration XML can replace a value with "picklist" or "lookup".
        /// </summary>
        private string _geoNameType = "string";
        private string _geoStreetType = "string";
        private string _geoCityType = "string";
        private string _geoPostalType = "string";
        private string _geoCountryType = "string";
        /// <summary>
        /// Form whose controls supply the options (entity name, filter text, checkboxes) and
        /// receive log lines, counters and button states through Invoke.
        /// </summary>
        private frmUpdate _thrdForm;
        private IOrganizationService _thrdServ;
        /// <summary>
        /// Configuration record from GetConfig, or null when it could not be read; only its
        /// donau_value_str XML is used.
        /// </summary>
        private Entity _config;
        /// <summary>
        /// Key cache for GetBingId; it is reused only once non-empty, so a failed or empty lookup
        /// is retried on the next call.
        /// </summary>
        private string _bingId;
        // Records run in parallel, so the option set cache is shared by several threads.
        private ConcurrentDictionary<string, PicklistAttributeMetadata> _pklData;

        //Variables to store data
        string _geoName;
        /// <summary>
        /// Logical attribute names used for the query columns, the address text and the coordinate
        /// update; SetGeoAttribute sets defaults for each run and the configuration may override
        /// them.
        /// </summary>
        string _geoStreet;
        string _geoCity;
        string _geoPostal;
        string _geoCountry;
        string _geoLatitude;
        string _geoLongitude;
        string _geoLink;
        string _userCity;
        string _bingCity;

        // Structures
        public struct GeoLocation 
        { public bool Empty; public double Latitude; public double Longitude; }

        /// <summary>
        /// Only stores the form and the organization service; no service call happens until
        /// UpdateEntities runs.
        /// </summary>
        public UpdateThreadClass(frmUpdate form, IOrganizationService serv)
        {
            this._thrdForm = form;
            this._thrdServ = serv;
        }

        public void UpdateEntities()
        {
            // Invoke marshals the call to the UI thread because this method runs on a worker
            // thread; the same pattern is used for every form access below.
            _thrdForm.prgUpdate.Invoke(new frmUpdate.ShowProgressBar(_thrdForm.ShowProgress), new object[] { true });
            
            // A checked test-key box switches from the parallel loop to the sequential loop, which
            // pauses between records.
            bool testKey = _thrdForm.chkTestKey.Checked;
            bool canceled = false;
            // Lowercased so it matches logical names, the case-sensitive names in CheckActivity
            // and the element names compared in SetGeoAttribute.
            string entityName = _thrdForm.txtEntityName.Text.ToLower();
            // Yields 0 when the metadata lookup fails; that 0 is still passed to StepCleanUp and
            // CreateLockModifiedOnStep as the type code filter.
            int typeCode = GetObjectTypeCode(entityName);

            // One token source serves both loops: a cancel request cancels it and then throws
            // through the token.
            CancellationTokenSource cancelSource = new CancellationTokenSource();
            ParallelOptions options = new ParallelOptions();
            options.CancellationToken = cancelSource.Token;
            // Caps concurrent records at the core count; for example, on 8 cores at most 8 records
            // are geocoded and updated at once.
            options.MaxDegreeOfParallelism = System.Environment.ProcessorCount;

            try
            {
                // Removes helper steps left behind by an earlier run for this type code, so the
                // step registered below is not joined by stale ones.
                StepCleanUp(typeCode);
                // Must run before the step and image are created, since both take their attribute
                // lists from the latitude and longitude names set here.
                SetGeoAttribute(entityName);
                Guid stepId = CreateLockModifiedOnStep(typeCode);
                // An image is created only when the step exists; type 0 produces an image named
                // PreImage on the Target property that holds the coordinate attributes.
                Guid imgId = stepId != Guid.Empty ? CreateImage(stepId, "PreImage", "Target", 0) : Guid.Empty;

                // If either registration failed (each logs its own error), no records are read or
                // changed, but the cleanup after the try block still runs.
                if (imgId != Guid.Empty)
                {
                    // Get all Entities with empty coordinates
                    EntityCollection geoEntities = GetAllData(entityName);

                    // If Entities found
                    if (geoEntities.Entities.Count > 0)
                    {
                        // Update Status Counter
                        int total = geoEntities.Entities.Count;
                        int updated = 0;
                        // Shows the starting counter, for example "0 / 250" when 250 records were
                        // found.
                        _thrdForm.lblUpdated.Invoke(new frmUpdate.AddTextLine(_thrdForm.UpdateCounter), new object[] { updated.ToString() + " / " + total.ToString() });
                        
                        // GetBingId returns null on error and empty when no key is stored; in both
                        // cases no record is processed and only the abort message is logged.
                        if (!string.IsNullOrEmpty(GetBingId()))
                        {
                            // ASYNC UPDATE
                            if (!testKey)
                            {
                                // Each record is handled independently; GeocodeRecord never
                                // throws, so one failed record only adds an error line to the log.
                                Parallel.ForEach(geoEntities.Entities, options, entity =>
                                {
                                    string log = GeocodeRecord(entityName, entity);

                                    // Interlocked keeps the count exact while several bodies
                                    // finish at the same time; the value shown on the next lines
                                    // is read after this increment.
                                    Interlocked.Increment(ref updated);

                                    _thrdForm.txtLog.Invoke(new frmUpdate.AddTextLine(_thrdForm.AddText), new object[] { log });
                                    _thrdForm.lblUpdated.Invoke(new frmUpdate.AddTextLine(_thrdForm.UpdateCounter), new object[] { updated.ToString() + " / " + total.ToString() });
                                    // Reads the cancel button on the UI thread; a disabled cancel
                                    // button is taken as the user's cancel request.
                                    _thrdForm.btnCancel.Invoke(new MethodInvoker(() => { canceled = !_thrdForm.btnCancel.Enabled; }));

                                    if (canceled)
                                    {
                                        cancelSource.Cancel();
                                        // Throwing with the loop's own token makes
                                        // Parallel.ForEach stop scheduling new records and surface
                                        // an OperationCanceledException, which is caught below.
                                        options.CancellationToken.ThrowIfCancellationRequested();
                                    }
                                });
                            }
                            // SINGLE UPDATE
                            else
                            {
                                // Sequential mode processes records in query order (descending
                                // city) and sleeps after each one.
                                foreach (Entity entity in geoEntities.Entities)
                                {
                                    string log = GeocodeRecord(entityName, entity);

                                    updated++;

                                    _thrdForm.txtLog.Invoke(new frmUpdate.AddTextLine(_thrdForm.AddText), new object[] { log });
                                    _thrdForm.lblUpdated.Invoke(new frmUpdate.AddTextLine(_thrdForm.UpdateCounter), new object[] { updated.ToString() + " / " + total.ToString() });
                                    _thrdForm.btnCancel.Invoke(new MethodInvoker(() => { canceled = !_thrdForm.btnCancel.Enabled; }));

                                    if (canceled)
                                    {
                                        cancelSource.Cancel();
                                        // In this loop the throw leaves the foreach directly; the
                                        // cancel message is shown by the
                                        // OperationCanceledException handler.
                                        options.CancellationToken.ThrowIfCancellationRequested();
                                    }

                                    // Add Timeout for REST API
                                    System.Threading.Thread.Sleep(210);
                                }
                            }
                        }
                        else
                        {
                            // No record was changed; the end message below is still logged and
                            // shown.
                            _thrdForm.txtLog.Invoke(new frmUpdate.AddTextLine(_thrdForm.AddText), new object[] { "Vorgang abgebrochen:\r\nEs konnte keine Bing Id gefunden werden." });
                        }
                    }
                    else
                    {
                        // No record matched the filters; the run still reports completion.
                        _thrdForm.lblUpdated.Invoke(new frmUpdate.AddTextLine(_thrdForm.UpdateCounter), new object[] { "0 / 0" } );
                    }

                    _thrdForm.txtLog.Invoke(new frmUpdate.AddTextLine(_thrdForm.AddText), new object[] { "\r\nUpdate beendet" });
                    // The message box is shown from the worker thread and blocks it until
                    // dismissed, so the cleanup below waits for the user.
                    MessageBox.Show("Update beendet");
                }

                // The image is deleted before the step it references; on cancel or error these
                // deletes are skipped and the StepCleanUp call after the catch removes the step
                // instead.
                if (imgId != Guid.Empty)
                    _thrdServ.Delete("sdkmessageprocessingstepimage", imgId);
                if (stepId != Guid.Empty)
                    _thrdServ.Delete("sdkmessageprocessingstep", stepId);
            }
            catch (OperationCanceledException) { MessageBox.Show("Vorgang abgebrochen"); }
            catch (Exception ex) 
            {
                // Any other exception, including XML or metadata errors from SetGeoAttribute, ends
                // the run with its message logged.
                _thrdForm.txtLog.Invoke(new frmUpdate.AddTextLine(_thrdForm.AddText), new object[] { "\r\nVorgang abgebrochen:\r\n" + ex.Message });
                MessageBox.Show("Ein Fehler ist aufgetreteten");
            }

            // Runs after success, cancel and error alike, restoring the form's buttons and hiding
            // the progress bar.
            cancelSource.Dispose();
            // A second cleanup removes the step if the explicit delete above was skipped or failed
            // to run.
            StepCleanUp(typeCode);
            _thrdForm.btnUpdate.Invoke(new frmUpdate.EnableControl(_thrdForm.EnableUpdateButton), new object[] { true });
            _thrdForm.btnCancel.Invoke(new frmUpdate.EnableControl(_thrdForm.DisableCancelButton), new object[] { false });
            _thrdForm.prgUpdate.Invoke(new frmUpdate.ShowProgressBar(_thrdForm.ShowProgress), new object[] { false });
        }

        /// <summary>
        /// Update GEO-Information for one Entity
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        public string GeocodeRecord(string entityName, Entity entity)
        {
            // Gathers every message for one record into a string and returns it instead of
            // throwing, so the loops in UpdateEntities can continue with the next record.
            string log = string.Empty;
            try
            {
                // Activity types share the key activityid; every other entity uses its name plus
                // "id", for example account gives accountid.
                string id = this.CheckActivity(entityName) ? "activityid" : entityName + "id";
                // When the key column is missing, guidId stays empty and new Guid("") below
                // throws, which the general catch turns into a log line.
                string guidId = entity.Attributes.Contains(id) ? entity.Attributes[id].ToString() : "";
                string name = entity.Attributes.Contains(_geoName) ? entity.Attributes[_geoName].ToString() : "";

                log += "\r\nAdresse wird abgefragt...";
                // Passed by ref so GetLocationREST can append its own abort reasons to this
                // record's log.
                GeoLocation geocode = GetLocationREST(entity, ref log);
                log += "\r\nAbfrage beendet";
                // Empty stays true unless a coordinate from the service response was parsed, so a
                // false value means coordinates are available.
                if (!geocode.Empty)
                {
                    // A fresh entity carrying only the key and the two coordinates, so the update
                    // sends no other attribute values.
                    Entity targetEntity = new Entity(entityName);
                    targetEntity[id] = new Guid(guidId);
                    targetEntity[_geoLatitude] = geocode.Latitude;
                    targetEntity[_geoLongitude] = geocode.Longitude;

                    // This update hits the registered step, whose filtering attributes are exactly
                    // these coordinate fields.
                    this._thrdServ.Update(targetEntity);

                    log += "\r\n" + entityName + " (" + name + ") erfolgreich geupdatet";

                }
                else
                {
                    // The address is read again only to build the not-found message, using the
                    // same type-aware lookup as the geocoding request.
                    string street = GetAttributeValue(this._geoStreetType, this._geoStreet, entity);
                    string postalCode = GetAttributeValue(this._geoPostalType, this._geoPostal, entity);
                    string city = GetAttributeValue(this._geoCityType, this._geoCity, entity);

                    log += "\r\nAdresse \"" + street + ", " + postalCode + " " + city + "\" wurde nicht gefunden. (" + entityName + " - " + name + " - " + guidId + ")";
                }
            }
            catch (System.ServiceModel.FaultException ex)
            {
                log += "\r\nUpdate bei " + entityName + " fehlgeschlagen:\r\n" + ex.Message;
            }
            catch (Exception ex)
            {
                log += "\r\nUpdate bei " + entityName + " fehlgeschlagen:\r\n" + ex.Message;
            }

            return log;
        }

        /// <summary>
        /// Get GEO-Configuration
        /// </summary>
        /// <returns></returns>
        public Entity GetConfig()
        {
            // Selects the configuration record by its name and an option value, with all
            // attributes, since only donau_value_str is needed later.
            string fetchXml = "<fetch mapping='logical' version='1.0' >\r\n\t                                <entity name='donau_configuration'>\r\n\t\t                                <all-attributes />\r\n\t\t                                <filter type='and' >\r\n\t\t\t                                <condition value='Bing Maps Config' attribute='donau_name' operator='eq' />\r\n\t\t\t                                <condition value='946410004' attribute='donau_application_opt' operator='eq' />\r\n\t\t                                </filter>\r\n\t                                </entity>\r\n                                </fetch>";
            EntityCollection entityConfig = new EntityCollection();

            try
            {
                // Any service error yields null, which leaves SetGeoAttribute on its built-in
                // defaults.
                entityConfig = _thrdServ.RetrieveMultiple(new FetchExpression(fetchXml));
            }
            catch (Exception) { return null; }

            // If several records match, only the first returned is used.
            if(entityConfig.Entities.Count >= 1)
            {
                return entityConfig.Entities[0];
            }

            return null;
        }

        /// <summary>
        /// Set Attributes for the selected Entity
        /// </summary>
        /// <param name="entityName"></param>
        private void SetGeoAttribute(string entityName)
        {
            // Leads keep their display name in fullname; every other entity defaults to name.
            this._geoName = entityName == "lead" ? "fullname" : "name";
            // The defaults use the first standard address block; they apply whenever no
            // configuration entry exists for this entity.
            this._geoStreet = "address1_line1";
            this._geoCity = "address1_city";
            this._geoPostal = "address1_postalcode";
            this._geoCountry = "address1_country";
            this._geoLatitude = "address1_latitude";
            this._geoLongitude = "address1_longitude";

            // The configuration is read again on every run, so edits take effect without
            // restarting the tool.
            _config = this.GetConfig();
            if (_config != null && _config.Attributes.Contains("donau_value_str"))
            {
                XmlDocument xml = new XmlDocument();
                // Malformed XML throws here and the exception is caught in UpdateEntities, which
                // ends the run.
                xml.LoadXml(_config.Attributes["donau_value_str"].ToString());
                // The first FieldDefinition element anywhere in the document is used; each of its
                // children describes one entity.
                XmlNode myNode = xml.SelectSingleNode("//FieldDefinition");
                
                if (myNode != null && myNode.HasChildNodes)
                {
                    foreach (XmlNode node in myNode.ChildNodes)
                    {
                        // Matches a child element named like the lowercased entity, for example an
                        // account element holding Name, Street, City, PostalCode and Country
                        // children; if several match, the last one wins.
                        if (node.Name == entityName)
                        {
                            // Name, Street, City, PostalCode and Country must all exist in a
                            // matching element; a missing one makes SelectSingleNode return null
                            // and the InnerText access throws.
                            this._geoName = node.SelectSingleNode("Name").InnerText;
                            // Each field's optional type attribute selects how GetAttributeValue
                            // reads the value; without it the field is read as a string.
                            this._geoNameType = GetNodeType(node, "Name");
                            this._geoStreet = node.SelectSingleNode("Street").InnerText;
                            this._geoStreetType = GetNodeType(node, "Street");
                            this._geoCity = node.SelectSingleNode("City").InnerText;
                            this._geoCityType = GetNodeType(node, "City");
                            this._geoPostal = node.SelectSingleNode("PostalCode").InnerText;
                            this._geoPostalType = GetNodeType(node, "PostalCode");
                            this._geoCountry = node.SelectSingleNode("Country").InnerText;
                            this._geoCountryType = GetNodeType(node, "Country");
                            // Latitude and Longitude are optional but are only taken as a pair; if
                            // either one is missing, both keep the defaults.
                            if (node.SelectNodes("Latitude").Count >= 1 && node.SelectNodes("Longitude").Count >= 1)
                            {
                                this._geoLatitude = node.SelectSingleNode("Latitude").InnerText;
                                this._geoLongitude = node.SelectSingleNode("Longitude").InnerText;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves the entity ObjectTypeCode from the Metadata
        /// </summary>
        /// <param name="entLogicalName"></param>
        /// <returns></returns>
        public int GetObjectTypeCode(string entLogicalName)
        {
            // Asks for the full metadata of the entity, but only ObjectTypeCode is read from the
            // response.
            RetrieveEntityRequest reqEntity = new RetrieveEntityRequest()
            {
                EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.All,
                LogicalName = entLogicalName
            };

            try
            {
                var resEntity = (RetrieveEntityResponse)this._thrdServ.Execute(reqEntity);

                // An unknown entity name or a missing code throws and falls into the catch, giving
                // 0.
                return resEntity.EntityMetadata.ObjectTypeCode.Value;
            }
            catch (Exception ex)
            {
                _thrdForm.txtLog.Invoke(new frmUpdate.AddTextLine(_thrdForm.AddText), new object[] { "\r\nAbfrage der Metadaten ist fehlgeschlagen:\r\n" + ex.Message });
                // 0 signals failure to the caller, which does not check it and still passes it on.
                return 0;
            }
        }

        /// <summary>
        /// Get the Optionset Text of an attribute.
        /// </summary>
        /// <param name="entityName">EntityName</param>
        /// <param name="attributeName">Attributname (Picklist)</param>
        /// <param name="optionsetValue">Optionset Value</param>
        /// <returns>Text of the Value</returns>
        public string GetOptionSetText(string entityName, string attributeName, int optionsetValue)
        {
            try
            {
                // The cache key combines both lowercased names, for example
                // "account_address1_country".
                string pklKey = entityName.ToLower() + "_" + attributeName.ToLower();
                OptionSetMetadata options;
                string optionSetText = string.Empty;

                // Created lazily on first use; the dictionary is concurrent because the parallel
                // loop calls here from several threads.
                if (_pklData == null)
                {
                    _pklData = new ConcurrentDictionary<string, PicklistAttributeMetadata>();
                }

                // A cache hit avoids a metadata request for every record with a picklist address
                // field.
                if (_pklData.ContainsKey(pklKey))
                {
                    options = _pklData[pklKey].OptionSet;
                }
                else
                {
                    // Create RetrieveAttributeReqeust to Load OptionSet
                    RetrieveAttributeRequest retrieveAttributeRequest = new RetrieveAttributeRequest();
                    retrieveAttributeRequest.EntityLogicalName = entityName;
                    retrieveAttributeRequest.LogicalName = attributeName;
                    // RetrieveAsIfPublished asks for the metadata including unpublished changes.
                    retrieveAttributeRequest.RetrieveAsIfPublished = true;

                    //Execute
                    PicklistAttributeMetadata retrieveAttributMetadata =
                      (PicklistAttributeMetadata)((RetrieveAttributeResponse)this._thrdServ.Execute(retrieveAttributeRequest)).AttributeMetadata;

                    // The cast above throws when the attribute is not a picklist; the catch then
                    // logs the error and returns an empty text.
                    options = retrieveAttributMetadata.OptionSet;

                    // Save Optionset
                    if (_pklData.Count >= 4)
                    {
                        // The cache holds at most four attributes: when a fifth is loaded, all
                        // entries are dropped first, so the fifth leaves one entry.
                        _pklData.Clear();
                    }

                    // TryAdd returns false without replacing anything if another thread added the
                    // same key first.
                    _pklData.TryAdd(pklKey, retrieveAttributMetadata);
                }

                // Match Value
                foreach (OptionMetadata oMD in options.Options)
                {
                    // The first option whose value matches supplies its label in the user's
                    // language.
                    if (oMD.Value == optionsetValue)
                    {
                        optionSetText = oMD.Label.UserLocalizedLabel.Label;
                        return optionSetText;
                    }
                }

                // An unmatched value yields an empty text, which adds nothing to the address.
                return optionSetText;
            }
            catch (Exception ex)
            {
                _thrdForm.txtLog.Invoke(new frmUpdate.AddTextLine(_thrdForm.AddText), new object[] { "Fehler beim Abfragen des Optionssatzes: " + ex.Message });
                return string.Empty;
            }
        }

        /// <summary>
        /// Get te value of the entity attribute
        /// </summary>
        /// <param name="type">Type of the attribute</param>
        /// <param name="attribute">Attribute of the entity</param>
        /// <param name="entityObject">Object of the entity</param>
        /// <returns>string Value</returns>
        public string GetAttributeValue(string type, string attribute, Entity entityObject)
        {
            // The type comes from the configuration and is compared case-sensitively; an unknown
            // type such as "Picklist" falls to the default and yields an empty value.
            switch (type)
            {
                case "string":
                    return entityObject.Attributes.Contains(attribute) ? entityObject.Attributes[attribute].ToString() : "";
                case "picklist":
                    // Picklist values are turned into their option label through GetOptionSetText,
                    // so the geocoder receives text rather than a number.
                    return entityObject.Attributes.Contains(attribute) ? GetOptionSetText(entityObject.LogicalName, attribute, ((OptionSetValue)entityObject.Attributes[attribute]).Value) : "";
                case "lookup":
                    // For lookups the reference's display name is used, which is only present if
                    // the retrieve filled it in.
                    return entityObject.Attributes.Contains(attribute) ? ((EntityReference)entityObject.Attributes[attribute]).Name : "";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Get the Attribut Type of an XmlNode
        /// </summary>
        /// <param name="node"></param>
        /// <param name="nodeName"></param>
        /// <returns></returns>
        public string GetNodeType(XmlNode node, string nodeName)
        {
            // Returns the type attribute of the named child; a missing child or attribute gives
            // "string".
            if(node.SelectSingleNode(nodeName) != null && node.SelectSingleNode(nodeName).Attributes.GetNamedItem("type") != null)
            {
                return node.SelectSingleNode(nodeName).Attributes.GetNamedItem("type").Value;
            }

            return "string";
        }

        /// <summary>
        /// Get all entities with empty coordinates
        /// </summary>
        /// <param name="entityName"></param>
        /// <returns></returns>
        public EntityCollection GetAllData(string entityName)
        {
            // Pages gathered before an error stay in the returned collection, so a failure mid-way
            // yields a partial set along with a log line.
            EntityCollection collection = new EntityCollection();

            try
            {
                // Only the name and address columns are requested; the coordinates are not needed
                // because the update overwrites them.
                QueryExpression query = new QueryExpression
                {
                    EntityName = entityName,
                    ColumnSet = new ColumnSet(new string[] { _geoName, _geoStreet, _geoPostal, _geoCity, _geoCountry }),
                    Criteria = new FilterExpression()
                };

                // All groups below are ANDed: the address group, the optional attribute filter and
                // the optional empty-coordinate filter.
                var filterOps = query.Criteria.AddFilter(LogicalOperator.And);

                // A record qualifies when street or city holds a value; one of the two is enough.
                var adressFilter = filterOps.AddFilter(LogicalOperator.Or);

                // Check empty Street
                adressFilter.AddCondition(_geoStreet, ConditionOperator.NotNull);

                // Check empty City
                adressFilter.AddCondition(_geoCity, ConditionOperator.NotNull);

                // Check Attribute filter
                if(!string.IsNullOrEmpty(_thrdForm.txtAttr.Text) && !string.IsNullOrEmpty(_thrdForm.txtValue.Text))
                {
                    // Applied only when both text boxes are filled; the text is compared as given
                    // against the attribute named in the first box.
                    filterOps.AddFilter(LogicalOperator.And).AddCondition(_thrdForm.txtAttr.Text, ConditionOperator.Equal, _thrdForm.txtValue.Text);
                }

                // Empty Lat/Lon
                if(_thrdForm.chkEmptyLatLon.Checked)
                {
                    // With the checkbox set, only records where both latitude and longitude are
                    // null are selected.
                    var latLonFilter = filterOps.AddFilter(LogicalOperator.And);

                    latLonFilter.AddCondition(_geoLatitude, ConditionOperator.Null);
                    latLonFilter.AddCondition(_geoLongitude, ConditionOperator.Null);
                }

                // Add Order
                query.AddOrder(_geoCity, OrderType.Descending);

                // Pages are fetched 5000 at a time: the first request has no cookie and each later
                // one reuses the previous response's cookie. For example, 12,000 records take
                // three requests returning 5000, 5000 and 2000.
                int fetchCount = 1;
                RetrieveMultipleResponse rsp = new RetrieveMultipleResponse();
                do
                {
                    query.PageInfo.Count = 5000;
                    query.PageInfo.PagingCookie = (fetchCount == 1) ? null : rsp.EntityCollection.PagingCookie;
                    query.PageInfo.PageNumber = fetchCount++;

                    var req = new RetrieveMultipleRequest();
                    req.Query = query;

                    // Each page runs as an explicit RetrieveMultipleRequest so its response
                    // carries MoreRecords and the paging cookie for the next round.
                    rsp = (RetrieveMultipleResponse)this._thrdServ.Execute(req);

                    collection.Entities.AddRange(rsp.EntityCollection.Entities);

                } while (rsp.EntityCollection.MoreRecords);
            }
            catch (Exception ex)
            {
                _thrdForm.txtLog.Invoke(new frmUpdate.AddTextLine(_thrdForm.AddText), new object[] { "Error Entity Retrieve: " + ex.Message });
            }
            return collection;
        }

        /// <summary>
        /// Get the Bing Id. Either from the Bing Field or the Configuration
        /// </summary>
        /// <returns></returns>
        public string GetBingId()
        {
            // A key found earlier in this run is reused, so the service is queried once per run
            // rather than once per record.
            if (!string.IsNullOrEmpty(_bingId))
            {
                return _bingId;
            }

            try
            {
                string bingId = string.Empty;
                EntityCollection collection;

                string fetch = @"<fetch mapping='logical' version='1.0' >
	                                    <entity name='organization'>
		                                    <all-attributes />
	                                    </entity>
                                    </fetch>";

                // The organization record's bingmapsapikey column is checked first; the
                // configuration record serves only as a fallback.
                collection = _thrdServ.RetrieveMultiple(new FetchExpression(fetch));
                if (collection.Entities.Count > 0 && collection.Entities[0].Attributes.Contains("bingmapsapikey"))
                {
                    bingId = (string)collection.Entities[0].Attributes["bingmapsapikey"];
                }

                if (string.IsNullOrEmpty(bingId))
                {
                    fetch = @"<fetch mapping='logical' version='1.0' >
	                                <entity name='donau_configuration'>
		                                <attribute name='donau_value_str' />
		                                <filter >
			                                <condition value='946410004' attribute='donau_application_opt' operator='eq' />
                                            <condition value='Bing Maps Id' attribute='donau_name' operator='eq' />
		                                </filter>
	                                </entity>
                                </fetch>";

                    FetchExpression fe = new FetchExpression(fetch);
                    collection = _thrdServ.RetrieveMultiple(fe);
                    // Throws when no matching configuration record exists; the catch then logs the
                    // error and returns null.
                    Entity entity = collection.Entities[0];
                    bingId = entity.Attributes.Contains("donau_value_str") ? entity["donau_value_str"].ToString() : "";
                }

                // An empty result is logged but still returned, and UpdateEntities treats empty
                // and null alike as no key.
                if (string.IsNullOrEmpty(bingId))
                {
                    _thrdForm.txtLog.Invoke(new frmUpdate.AddTextLine(_thrdForm.AddText), new object[] { "PlugIn.GetBingId: kein Bing Key im System hinterlegt." });
                }

                // Caching an empty key has no lasting effect, since the check at the top only
                // reuses non-empty values.
                _bingId = bingId;

                return _bingId;
            }
            catch (Exception er)
            {
                _thrdForm.txtLog.Invoke(new frmUpdate.AddTextLine(_thrdForm.AddText), new object[] { "GetBingId-Error: " + er.Message });
                // Null, unlike an empty string, marks a failed lookup; callers use IsNullOrEmpty
                // and treat both alike.
                return null;
            }
        }

        /// <summary>
        /// Get Location with REST-Service
        /// </summary>
        /// <param name="geoEntity"></param>
        /// <param name="log"></param>
        /// <returns></returns>
        public GeoLocation GetLocationREST(Entity geoEntity, ref string log)
        {
            GeoLocation geo = new GeoLocation();
            // Starts as empty so that every path except a successful coordinate parse reports no
            // location.
            geo.Empty = true;
            string bingId = string.Empty;
            XmlDocument xml = new XmlDocument();

            // Build URL
            string streetVal = string.Empty;
            string postalVal = string.Empty;
            string cityVal = string.Empty;
            string countryVal = string.Empty;
            string address = string.Empty;

            // Each part is read according to its configured type, so picklists and lookups
            // contribute their display text.
            streetVal = this.GetAttributeValue(this._geoStreetType, this._geoStreet, geoEntity);
            postalVal = this.GetAttributeValue(this._geoPostalType, this._geoPostal, geoEntity);
            cityVal = this.GetAttributeValue(this._geoCityType, this._geoCity, geoEntity);
            countryVal = this.GetAttributeValue(this._geoCountryType, this._geoCountry, geoEntity);

            // The parts are joined with single spaces; missing parts leave extra spaces, which the
            // service receives as is.
            address = streetVal + " " + postalVal + " " + cityVal + " " + countryVal;
            bingId = this.GetBingId();

            if (!string.IsNullOrEmpty(bingId))
            {
                // The base URL comes from the BingMapsRestUrl app setting; the address is escaped
                // as a query value, o=xml requests an XML response, and the key is appended last.
                string requestedUrl = System.Configuration.ConfigurationManager.AppSettings["BingMapsRestUrl"] + "?q=" + Uri.EscapeDataString(address) + "&o=xml&key=" + bingId;

                // XmlDocument.Load performs a blocking HTTP GET; network errors and non-XML
                // responses throw up to GeocodeRecord, which logs them.
                xml.Load(requestedUrl);

                if (xml.GetElementsByTagName("StatusCode").Count > 0)
                {
                    int foundLocations = 0;
                    string statusCode = xml.GetElementsByTagName("StatusCode")[0].InnerText;

                    // The status code is compared as text; any other value leads to the error
                    // branch with the service's details.
                    if (statusCode == "200")
                    {
                        // A missing, unparsable or zero EstimatedTotal is reported as an address
                        // that was not found.
                        if (xml.GetElementsByTagName("EstimatedTotal").Count > 0 && Int32.TryParse(xml.GetElementsByTagName("EstimatedTotal")[0].InnerText, out foundLocations) && foundLocations > 0)
                        {
                            if (xml.GetElementsByTagName("Point").Count > 0)
                            {
                                // Only the first Point, which belongs to the first result, is
                                // used; if no Point exists, Empty stays true and nothing is
                                // logged.
                                foreach(XmlNode point in xml.GetElementsByTagName("Point")[0].ChildNodes)
                                {
                                    switch(point.Name.ToLower())
                                    {
                                        case "latitude":
                                            // The invariant culture parses the service's dot
                                            // decimal separator the same way on any machine
                                            // locale.
                                            geo.Empty = !Double.TryParse(point.InnerText, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out geo.Latitude);
                                            break;
                                        case "longitude":
                                            geo.Empty = !Double.TryParse(point.InnerText, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out geo.Longitude);
                                            break;
                                    }
                                }
                                
                            }
                        }
                        else
                        {
                            log += Environment.NewLine + "Vorgang abgebrochen:\r\nAdresse " + address + " konnte nicht gefunden werden.";
                        }
                    }
                    else
                    {
                        // Each detail is read only if present, so a partial error response still
                        // yields a full log entry.
                        string statusDesc = xml.GetElementsByTagName("StatusDescription").Count > 0 ? xml.GetElementsByTagName("StatusDescription")[0].InnerText : "";
                        string authenticationResultCode = xml.GetElementsByTagName("AuthenticationResultCode").Count > 0 ? xml.GetElementsByTagName("AuthenticationResultCode")[0].InnerText : "";
                        string message = xml.GetElementsByTagName("string").Count > 0 ? xml.GetElementsByTagName("string")[0].InnerText : "";

                        log += Environment.NewLine + "Vorgang abgebrochen:\r\nEs ist ein Fehler beim LocationRequest aufgtreten." +
                            Environment.NewLine + "StatusCode: " + statusCode + 
                            Environment.NewLine + "StatusDescription: " + statusDesc + 
                            Environment.NewLine + "AuthenticationResultCode: " + authenticationResultCode + 
                            Environment.NewLine + "Message: " + message;
                    }
                }
                else
                {
                    // A response without a StatusCode element is treated as unusable.
                    log += Environment.NewLine + "Vorgang abgebrochen:\r\nEs ist ein Fehler beim ERstellen der Response aufgetreten.";
                }
            }
            else
            {
                log += Environment.NewLine + "Vorgang abgebrochen:\r\nEs konnte keine Bing Id gefunden werden.";
            }

            return geo;
        }

        /// <summary>
        /// Returns the text with each ß replaced by ss and every other character unchanged.
        /// </summary>
        public string FormatString(string text)
        {
            //Formating String
            if (text.Contains("ß"))
            {
                text = text.Replace("ß", "ss");
            }

            return text;
        }

        /// <summary>
        /// Set biding to transfer data
        /// </summary>
        /// <returns></returns>
        private static BasicHttpBinding BingMapsBinding()
        {
            // Builds an unsecured HTTP binding with one-minute open, close and send timeouts, a
            // ten-minute receive timeout and 64 KB message and buffer limits.
            var binding = new BasicHttpBinding();
            binding.Name = "BasicHttpBinding";
            binding.CloseTimeout = new TimeSpan(0, 1, 0);
            binding.OpenTimeout = new TimeSpan(0, 1, 0);
            binding.ReceiveTimeout = new TimeSpan(0, 10, 0);
            binding.SendTimeout = new TimeSpan(0, 1, 0);
            binding.AllowCookies = false;
            binding.BypassProxyOnLocal = false;
            binding.HostNameComparisonMode = HostNameComparisonMode.StrongWildcard;
            binding.MaxBufferSize = 65536;
            binding.MaxBufferPoolSize = 524288;
            binding.MaxReceivedMessageSize = 65536;
            binding.MessageEncoding = WSMessageEncoding.Text;
            binding.TextEncoding = Encoding.UTF8;
            binding.TransferMode = TransferMode.Buffered;
            binding.UseDefaultWebProxy = true;
            binding.Security.Mode = BasicHttpSecurityMode.None;
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
            binding.Security.Transport.ProxyCredentialType = HttpProxyCredentialType.None;
            binding.Security.Message.ClientCredentialType = BasicHttpMessageCredentialType.UserName;

            return binding;
        }

        /// <summary>
        /// Set adress to transfer data
        /// </summary>
        /// <returns></returns>
        private static EndpointAddress BingMapsGeocodeServiceUri()
        {
            // Supplies the fixed SOAP endpoint that goes with the HTTP binding above.
            return new EndpointAddress("http://dev.virtualearth.net/webservices/v1/geocodeservice/GeocodeService.svc");
        }

        #region Support Functions

        /// <summary>
        /// Check if activity type entity
        /// </summary>
        /// <param name="entityName"></param>
        /// <returns></returns>
        public bool CheckActivity(string entityName)
        {
            // Matching is case-sensitive, which is why UpdateEntities lowercases the entity name.
            switch (entityName)
            {
                case "task":
                    return true;
                case "email":
                    return true;
                case "phonecall":
                    return true;
                case "letter":
                    return true;
                case "fax":
                    return true;
                case "appointment":
                    return true;
                case "serviceappointment":
                    return true;
                case "campaignresponse":
                    return true;
                case "recurringappointmentmaster":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Create Step to check modifiedOn (Required to prevend LockStep Error)
        /// </summary>
        /// <param name="objectTypeCode"></param>
        /// <returns></returns>
        public Guid CreateLockModifiedOnStep(int objectTypeCode)
        {
            // Looks up the plugin type by its full class name; without it no step can be
            // registered.
            string fetch = @"<fetch mapping='logical' version='1.0' >
	                                <entity name='plugintype'>
		                                <attribute name='name' />
		                                <attribute name='plugintypeid' />
		                                <filter type='or' >
                                            <condition value='Torvarix.Crm.BingMapsInterface.PlugIn.LockModifiedOn' attribute='name' operator='eq' />
		                                </filter>
	                                </entity>
                                </fetch>";
            EntityCollection ec = _thrdServ.RetrieveMultiple(new FetchExpression(fetch));

            // Finds the Update message filter for this type code; the linked message fields come
            // back aliased under the default sdkmessage1 prefix used below.
            fetch = @"<fetch mapping='logical' version='1.0' >
	                        <entity name='sdkmessagefilter'>
		                        <attribute name='sdkmessagefilterid' />
		                        <attribute name='primaryobjecttypecode' />
		                        <filter type='and' >
			                        <condition value='" + objectTypeCode.ToString() + @"' attribute='primaryobjecttypecode' operator='eq' />
		                        </filter>
		                        <link-entity from='sdkmessageid' to='sdkmessageid' name='sdkmessage'>
			                        <attribute name='name' />
			                        <attribute name='sdkmessageid' />
			                        <filter type='and' >
				                        <condition value='Update' attribute='name' operator='eq' />
			                        </filter>
		                        </link-entity>
	                        </entity>
                        </fetch>";
            EntityCollection ec2 = _thrdServ.RetrieveMultiple(new FetchExpression(fetch));

            // Both lookups must return a row; otherwise no step is created and Guid.Empty tells
            // UpdateEntities to skip the run.
            if (ec.Entities.Count >= 1 && ec2.Entities.Count >= 1)
            {
                Entity rec = ec.Entities[0];
                Entity rec2 = ec2.Entities[0];

                Entity registerNewStep = new Entity("sdkmessageprocessingstep");
                registerNewStep["configuration"] = null;
                registerNewStep["eventhandler"] = new EntityReference("plugintype", (Guid)rec["plugintypeid"]);
                registerNewStep["name"] = "LockModifiedOnStep";

                OptionSetValue op = new OptionSetValue();
                op.Value = 0;
                registerNewStep["mode"] = op;
                registerNewStep["rank"] = 1;

                EntityReference er = new EntityReference();
                er.LogicalName = "plugintype";
                er.Id = (Guid)rec["plugintypeid"];

                registerNewStep["plugintypeid"] = er;

                EntityReference er2 = new EntityReference();
                er2.LogicalName = "sdkmessage";
                // Link-entity columns are returned as AliasedValue, so the Guid has to be
                // unwrapped from Value.
                er2.Id = (Guid)((AliasedValue)rec2["sdkmessage1.sdkmessageid"]).Value;
                registerNewStep["sdkmessageid"] = er2;

                EntityReference er3 = new EntityReference();
                er3.LogicalName = "sdkmessagefilter";
                er3.Id = (Guid)rec2["sdkmessagefilterid"];

                registerNewStep["sdkmessagefilterid"] = er3;
                registerNewStep["impersonatinguserid"] = null;

                OptionSetValue os2 = new OptionSetValue();
                os2.Value = 20;

                registerNewStep["stage"] = os2;

                OptionSetValue os3 = new OptionSetValue();
                os3.Value = 0;

                registerNewStep["supporteddeployment"] = os3;
                // Filtering on the coordinate fields means the step only fires on updates that
                // touch them, for example "address1_latitude,address1_longitude" with the
                // defaults.
                registerNewStep["filteringattributes"] = _geoLatitude + "," + _geoLongitude;
                registerNewStep["asyncautodelete"] = false;
                registerNewStep["description"] = "LockStep";

                try
                {
                    // Returns the new step's id, which CreateImage and the deletes in
                    // UpdateEntities use.
                    return this._thrdServ.Create(registerNewStep);
                }
                catch (System.Exception ex)
                {
                    _thrdForm.txtLog.Invoke(new frmUpdate.AddTextLine(_thrdForm.AddText), new object[] { "\r\nAnlegen von LockModifiedOnStep ist fehlgeschlagen:\r\n" + ex.Message });
                    // A failed create is logged and reported as Guid.Empty, so no image is created
                    // and no record is processed.
                    return Guid.Empty;
                }
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Delete existing Steps
        /// </summary>
        /// <param name="objectTypeCode"></param>
        public void StepCleanUp(int objectTypeCode)
        {
            // Finds every step on this type code whose plugin type matches any of the four listed
            // class names, up to 5000 in a single page.
            string fetch = @"<fetch mapping='logical' version='1.0' count='5000' page='1' paging-cookie='' aggregate='false' distinct='0'>
                                  <entity name='sdkmessageprocessingstep'>
                                    <attribute name='sdkmessageprocessingstepid' />
                                    <attribute name='name' />
                                    <link-entity name='plugintype' link-type='inner' from='plugintypeid' to='plugintypeid'>
                                      <attribute name='name' alias='class' />
                                      <filter type='or'>
                                        <condition attribute='name' operator='eq' value='Torvarix.Crm.BingMapsInterface.LockModifiedOn.PlugIn' />
                                        <condition attribute='name' operator='eq' value='Torvarix.Crm.BingMapsInterface.PlugIn.LockModifiedOn' />
                                        <condition attribute='name' operator='eq' value='Torvarix.Crm.LockModifiedOn.PlugIn' />
                                        <condition attribute='name' operator='eq' value='Torvarix.Crm.Bing.LockModifiedOn.PlugIn' />
                                      </filter>
                                    </link-entity>
                                    <link-entity name='sdkmessagefilter' link-type='inner' from='sdkmessagefilterid' to='sdkmessagefilterid'>
                                      <attribute name='primaryobjecttypecode' alias='objecttypecode' />
                                      <filter type='and'>
                                        <condition attribute='primaryobjecttypecode' operator='eq' value='" + objectTypeCode.ToString() + @"' />
                                      </filter>
                                    </link-entity>
                                  </entity>
                                </fetch>";

            try
            {
                // Runs both before registration and after the run, so leftovers from an
                // interrupted run are removed the next time.
                EntityCollection stepCollection = this._thrdServ.RetrieveMultiple(new FetchExpression(fetch));

                // Delete all existing LockModifiedOnSteps
                foreach (Entity step in stepCollection.Entities)
                {
                    // An error stops the remaining deletes; it is logged and not rethrown, so the
                    // run continues.
                    _thrdServ.Delete(step.LogicalName, step.Id);
                }
            }
            catch (Exception ex)
            {
                _thrdForm.txtLog.Invoke(new frmUpdate.AddTextLine(_thrdForm.AddText), new object[] { "\r\nKontrolle von bestehenden Steps ist fehlgeschlagen:\r\n" + ex.Message });
            }
        }

        /// <summary>
        /// Create Image for Step
        /// </summary>
        /// <param name="stepId"></param>
        /// <param name="imageName"></param>
        /// <param name="propertyName"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public Guid CreateImage(Guid stepId, string imageName, string propertyName, int type)
        {
            // Builds a step image for the given step; its name also serves as its alias.
            Entity image = new Entity("sdkmessageprocessingstepimage");

            image["messagepropertyname"] = propertyName;

            OptionSetValue opv = new OptionSetValue();
            opv.Value = type;

            image["imagetype"] = opv;

            image["name"] = imageName;
            // Type 0 captures the coordinate attributes, and any other type captures the address
            // attributes.
            if(type == 0)
            {
                image["attributes"] = _geoLatitude + "," + _geoLongitude;
            }
            else
            {
                image["attributes"] = _geoStreet + "," + _geoPostal + "," + _geoCity + "," + _geoCountry;
            }
            
            EntityReference er = new EntityReference();
            er.LogicalName = "sdkmessageprocessingstep";
            er.Id = stepId;

            image["sdkmessageprocessingstepid"] = er;
            image["entityalias"] = imageName;

            try
            {
                // Guid.Empty on failure makes UpdateEntities skip the whole update, although the
                // step created before still exists until cleanup.
                return this._thrdServ.Create(image);
            }
            catch (Exception ex)
            {
                _thrdForm.txtLog.Invoke(new frmUpdate.AddTextLine(_thrdForm.AddText), new object[] { "\r\nAnlegen von Image ist fehlgeschlagen:\r\n" + ex.Message });
                return Guid.Empty;
            }
        }
        #endregion
    }
}
