// Stand-in for the Dynamics CRM server: an in-memory IOrganizationService, loaded from a seed data
// file, that serves only the members BingMapsUpdateTool calls. It is not the CRM server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace ServerStandIns
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single, UseSynchronizationContext = false)]
    public class OrganizationService : IOrganizationService
    {
        public const string Url = "http://127.0.0.1:5555/XRMServices/2011/Organization.svc/web";

        // Per entity type its <entity> element of the seed: object type code, key, attributes, picklists
        private readonly Dictionary<string, XElement> _metadata;
        private readonly List<Entity> _records = new List<Entity>();

        public OrganizationService(string seedPath)
        {
            XElement seed = XElement.Load(seedPath);
            _metadata = seed.Elements("entity").ToDictionary(e => (string)e.Attribute("name"));
            foreach (XElement r in seed.Elements("record"))
            {
                Entity record = new Entity((string)r.Attribute("entity"), (Guid)r.Attribute("id"));
                record[Key(record.LogicalName)] = record.Id;
                foreach (XElement a in r.Elements())
                    record[(string)a.Attribute("name")] = Value(a);
                _records.Add(record);
            }
        }

        public static ServiceHost Open(string seedPath)
        {
            ServiceHost host = new ServiceHost(new OrganizationService(seedPath));
            BasicHttpBinding binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue };
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            host.AddServiceEndpoint(typeof(IOrganizationService), binding, Url);
            host.Open();
            return host;
        }

        private static object Value(XElement a)
        {
            switch (a.Name.LocalName)
            {
                case "int": return (int)a;
                case "double": return (double)a;
                case "guid": return (Guid)a;
                case "option": return new OptionSetValue((int)a);
                case "lookup": return new EntityReference((string)a.Attribute("entity"), (Guid)a.Attribute("id")) { Name = a.Value };
                default: return a.Value;
            }
        }

        private static FaultException<OrganizationServiceFault> Fault(string message)
        {
            return new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, new FaultReason(message));
        }

        private XElement Meta(string entityName)
        {
            XElement meta;
            if (entityName == null || !_metadata.TryGetValue(entityName, out meta))
                throw Fault("Could not find an entity with name " + entityName + ".");
            return meta;
        }

        private string Key(string entityName)
        {
            return (string)Meta(entityName).Attribute("key") ?? entityName + "id";
        }

        private Entity Find(string entityName, Guid id)
        {
            return _records.FirstOrDefault(r => r.LogicalName == entityName && r.Id == id)
                ?? throw Fault(entityName + " With Id = " + id + " Does Not Exist");
        }

        // A write naming an attribute that the entity's metadata does not list, or referring to a
        // record that does not exist, is refused.
        private void Check(Entity target)
        {
            string[] attributes = ((string)Meta(target.LogicalName).Attribute("attributes") ?? "").Split(',');
            foreach (string name in target.Attributes.Keys)
                if (attributes[0] != "" && name != Key(target.LogicalName) && !attributes.Contains(name))
                    throw Fault("'" + target.LogicalName + "' entity doesn't contain attribute with Name = '" + name + "'.");
            foreach (EntityReference reference in target.Attributes.Values.OfType<EntityReference>())
                Find(reference.LogicalName, reference.Id);
        }

        private static void Merge(Entity record, Entity changes)
        {
            foreach (KeyValuePair<string, object> a in changes.Attributes)
            {
                if (a.Value == null || "".Equals(a.Value))
                    record.Attributes.Remove(a.Key);
                else
                    record[a.Key] = a.Value;
            }
        }

        private static string Text(object value)
        {
            if (value is OptionSetValue) return ((OptionSetValue)value).Value.ToString();
            if (value is EntityReference) return ((EntityReference)value).Id.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static bool Same(object value, object other)
        {
            return value != null && other != null && string.Equals(Text(value), Text(other).Trim('{', '}'), StringComparison.OrdinalIgnoreCase);
        }

        private static string Describe(Entity entity)
        {
            return string.Join(", ", entity.Attributes.Select(a => a.Key + "=" + (a.Value is EntityReference ? ((EntityReference)a.Value).Name ?? Text(a.Value) : Text(a.Value))));
        }

        public Guid Create(Entity entity)
        {
            Check(entity);
            Entity record = new Entity(entity.LogicalName, entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id);
            Merge(record, entity);
            record[Key(record.LogicalName)] = record.Id;
            _records.Add(record);
            Console.WriteLine("Create " + record.LogicalName + " " + record.Id + ": " + Describe(entity));
            return record.Id;
        }

        public void Update(Entity entity)
        {
            Check(entity);
            Guid id = entity.Id != Guid.Empty ? entity.Id : entity.GetAttributeValue<Guid>(Key(entity.LogicalName));
            Merge(Find(entity.LogicalName, id), entity);
            Console.WriteLine("Update " + entity.LogicalName + " " + id + ": " + Describe(entity));
        }

        public void Delete(string entityName, Guid id)
        {
            _records.Remove(Find(entityName, id));
            Console.WriteLine("Delete " + entityName + " " + id);
        }

        // The record with only the given columns (all when null) and its key.
        private Entity Project(Entity record, ICollection<string> columns)
        {
            Entity result = new Entity(record.LogicalName, record.Id);
            string key = Key(record.LogicalName);
            foreach (KeyValuePair<string, object> a in record.Attributes)
                if (columns == null || columns.Contains(a.Key) || a.Key == key)
                    result[a.Key] = a.Value;
            return result;
        }

        private static bool Matches(Entity record, FilterExpression filter)
        {
            IEnumerable<bool> parts = filter.Conditions.Select(c => Matches(record, c)).Concat(filter.Filters.Select(f => Matches(record, f)));
            return filter.FilterOperator == LogicalOperator.Or ? parts.Any(p => p) : parts.All(p => p);
        }

        private static bool Matches(Entity record, ConditionExpression condition)
        {
            object value = record.GetAttributeValue<object>(condition.AttributeName);
            // Only Equal, Null and NotNull are served, and any other operator throws
            // NotSupportedException, unlike CRM, which accepts many more.
            switch (condition.Operator)
            {
                case ConditionOperator.Equal: return Same(value, condition.Values[0]);
                case ConditionOperator.Null: return value == null;
                case ConditionOperator.NotNull: return value != null;
                default: throw new NotSupportedException(condition.Operator.ToString());
            }
        }

        // A fetch <filter> as the FilterExpression it stands for; only "eq" conditions are served.
        private static FilterExpression Filter(XElement element)
        {
            FilterExpression filter = new FilterExpression((string)element?.Attribute("type") == "or" ? LogicalOperator.Or : LogicalOperator.And);
            foreach (XElement c in element?.Elements("condition") ?? Enumerable.Empty<XElement>())
            {
                // Any fetch condition operator other than eq throws NotSupportedException in this
                // stub, while CRM fetch queries accept many operators.
                if ((string)c.Attribute("operator") != "eq")
                    throw new NotSupportedException((string)c.Attribute("operator"));
                filter.AddCondition((string)c.Attribute("attribute"), ConditionOperator.Equal, (string)c.Attribute("value"));
            }
            foreach (XElement f in element?.Elements("filter") ?? Enumerable.Empty<XElement>())
                filter.AddFilter(Filter(f));
            return filter;
        }

        /// <summary>
        /// Only a FetchExpression is served here, and any other query type throws. CRM's
        /// RetrieveMultiple also takes a QueryExpression, which this stub serves only through
        /// Execute.
        /// </summary>
        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            FetchExpression fetch = query as FetchExpression;
            if (fetch == null)
                throw new NotSupportedException(query.GetType().Name);

            // Only the entity name, attribute, all-attributes, filter and link-entity elements are
            // read. Order elements and paging attributes are ignored in this stub, whereas CRM
            // sorts and pages fetch results.
            XElement entity = XElement.Parse(fetch.Query).Element("entity");
            string entityName = (string)entity.Attribute("name");
            Meta(entityName);
            string[] columns = entity.Element("all-attributes") != null ? null : entity.Elements("attribute").Select(a => (string)a.Attribute("name")).ToArray();
            // Each row keeps the stored record beside its result, so that joins can use any attribute.
            FilterExpression filter = Filter(entity.Element("filter"));
            var rows = _records.Where(r => r.LogicalName == entityName && Matches(r, filter))
                .Select(r => new { Record = r, Result = Project(r, columns) }).ToList();

            int linkCount = 0;
            foreach (XElement link in entity.Elements("link-entity"))
            {
                string linkName = (string)link.Attribute("name");
                string prefix = linkName + (++linkCount);
                Meta(linkName);
                FilterExpression linkFilter = Filter(link.Element("filter"));
                // Every link acts as an inner join, because link-type is not read. Rows without a
                // matching linked record are dropped even where CRM would keep them for an outer
                // link.
                rows = rows.SelectMany(row => _records
                    .Where(l => l.LogicalName == linkName && Same(l.GetAttributeValue<object>((string)link.Attribute("from")), row.Record.GetAttributeValue<object>((string)link.Attribute("to"))) && Matches(l, linkFilter))
                    .Select(l =>
                    {
                        Entity result = Project(row.Result, null);
                        foreach (XElement a in link.Elements("attribute"))
                        {
                            string name = (string)a.Attribute("name");
                            if (l.Contains(name))
                                result[(string)a.Attribute("alias") ?? prefix + "." + name] = new AliasedValue(linkName, name, l[name]);
                        }
                        return new { Record = row.Record, Result = result };
                    })).ToList();
            }

            return new EntityCollection(rows.Select(r => r.Result).ToList()) { EntityName = entityName };
        }

        private EntityCollection Query(QueryExpression query)
        {
            Meta(query.EntityName);
            IEnumerable<Entity> rows = _records.Where(r => r.LogicalName == query.EntityName && Matches(r, query.Criteria));
            // The sort is stable, so the orders are applied from the last to the first.
            foreach (OrderExpression order in query.Orders.Reverse())
            {
                Func<Entity, string> key = r => { object v = r.GetAttributeValue<object>(order.AttributeName); return v is EntityReference ? ((EntityReference)v).Name : Text(v); };
                rows = order.OrderType == OrderType.Descending ? rows.OrderByDescending(key) : rows.OrderBy(key);
            }

            List<Entity> all = rows.ToList();
            int count = query.PageInfo.Count > 0 ? query.PageInfo.Count : 5000;
            int page = Math.Max(query.PageInfo.PageNumber, 1);
            List<Entity> result = all.Skip((page - 1) * count).Take(count).Select(r => Project(r, query.ColumnSet.AllColumns ? null : query.ColumnSet.Columns)).ToList();
            // The paging cookie carries only the page number, and no incoming cookie is read.
            // CRM's cookie also names the boundary records of the page.
            return new EntityCollection(result)
            {
                EntityName = query.EntityName,
                MoreRecords = all.Count > page * count,
                PagingCookie = "<cookie page=\"" + page + "\" />"
            };
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            // Only these three request names are served, and every other one gives a fault, while
            // CRM serves many more messages.
            switch (request.RequestName)
            {
                case "RetrieveMultiple":
                    return new RetrieveMultipleResponse { Results = { ["EntityCollection"] = Query((QueryExpression)request["Query"]) } };
                case "RetrieveEntity":
                    // Only the logical name and object type code are filled and EntityFilters is
                    // ignored, whereas CRM returns the metadata parts the filters ask for.
                    EntityMetadata entity = new EntityMetadata { LogicalName = (string)request["LogicalName"] };
                    typeof(EntityMetadata).GetProperty("ObjectTypeCode").SetValue(entity, (int?)Meta(entity.LogicalName).Attribute("otc"));
                    return new RetrieveEntityResponse { Results = { ["EntityMetadata"] = entity } };
                case "RetrieveAttribute":
                    string attributeName = (string)request["LogicalName"];
                    XElement picklist = Meta((string)request["EntityLogicalName"]).Elements("picklist").FirstOrDefault(p => (string)p.Attribute("name") == attributeName)
                        ?? throw Fault("Could not find attribute " + attributeName + ".");
                    OptionSetMetadata options = new OptionSetMetadata();
                    foreach (XElement o in picklist.Elements("option"))
                    {
                        // Labels always carry language code 1031, and only picklist attributes are
                        // found. CRM returns labels for the organization's languages and metadata
                        // for any attribute.
                        Label label = new Label(o.Value, 1031) { UserLocalizedLabel = new LocalizedLabel(o.Value, 1031) };
                        options.Options.Add(new OptionMetadata(label, (int)o.Attribute("value")));
                    }
                    return new RetrieveAttributeResponse { Results = { ["AttributeMetadata"] = new PicklistAttributeMetadata { LogicalName = attributeName, OptionSet = options } } };
                default:
                    throw Fault("The request " + request.RequestName + " is not served.");
            }
        }

        /// <summary>
        /// Retrieve, Associate and Disassociate throw NotSupportedException in this stub, whereas
        /// CRM retrieves a record by id and links or unlinks related records.
        /// </summary>
        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) { throw new NotSupportedException(); }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
    }
}
