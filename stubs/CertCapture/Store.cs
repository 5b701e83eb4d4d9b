// Replacement for the CertCapture service (exemption certificates): its state (customers, certificates, requests) and the reference lists from the embedded data files.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CertCapture
{
    /// <summary>
    /// The service's data. Reference lists (countries, states, exposure zones, exempt reasons, cover
    /// letters) are read only; customers, certificates and requests start from the data files and
    /// change with the calls. Records are kept as the JSON objects the service answers with.
    /// </summary>
    public sealed class Store
    {
        private static readonly string[] DeliveryMethods = { "Email", "Mail", "Download" };
        private const int DefaultPerPage = 100;

        private readonly List<JObject> countries;
        private readonly List<JObject> states;
        private readonly Dictionary<string, List<JObject>> lists;
        private readonly List<JObject> customers = new List<JObject>();
        private readonly List<JObject> certificates = new List<JObject>();
        private readonly List<JObject> requests = new List<JObject>();
        private int lastCustomerId;

        public Store()
        {
            countries = Load("countries").Select(r => new JObject { ["id"] = int.Parse(r["id"]), ["initials"] = r["initials"], ["name"] = r["name"] }).ToList();
            states = Load("states").Select(r => new JObject
            {
                ["id"] = int.Parse(r["id"]),
                ["initials"] = r["initials"],
                ["name"] = r["name"],
                ["country"] = countries.First(c => (string)c["initials"] == r["country"]).DeepClone()
            }).ToList();
            lists = new Dictionary<string, List<JObject>>
            {
                ["countries"] = countries,
                ["states"] = states,
                ["exposure-zones"] = Load("exposurezones").Select(r => new JObject { ["id"] = int.Parse(r["id"]), ["name"] = r["name"], ["country"] = r["country"], ["state"] = r["state"] }).ToList(),
                ["exempt-reasons"] = Load("exemptreasons").Select(r => new JObject { ["id"] = int.Parse(r["id"]), ["name"] = r["name"], ["description"] = r["description"] }).ToList(),
                ["cover-letters"] = Load("coverletters").Select(r => new JObject { ["id"] = int.Parse(r["id"]), ["title"] = r["title"], ["subject"] = r["subject"] }).ToList(),
            };

            foreach (var row in Load("customers"))
            {
                var fields = new NameValueCollection();
                foreach (var pair in row)
                    fields[pair.Key] = pair.Value;
                var customer = new JObject { ["id"] = int.Parse(row["id"]) };
                string error = SetCustomerFields(customer, fields);
                if (error != null)
                    throw new InvalidDataException("customers.csv: " + error);
                customers.Add(customer);
                lastCustomerId = Math.Max(lastCustomerId, (int)customer["id"]);
            }

            foreach (var row in Load("certificates"))
            {
                JObject customer = customers.First(c => (string)c["id"] == row["customer_id"]);
                certificates.Add(new JObject
                {
                    ["id"] = int.Parse(row["id"]),
                    ["customer_id"] = customer["id"],
                    ["customer_number"] = customer["customer_number"],
                    ["signed_date"] = row["signed_date"],
                    ["expiration_date"] = row["expiration_date"],
                    ["exposure_zone"] = Ref(Find("exposure-zones", row["exposure_zone"])),
                    ["exempt_reason"] = Ref(Find("exempt-reasons", row["exempt_reason"])),
                    ["filename"] = row["file_name"]
                });
            }
        }

        // ---- customers ----

        public Reply CustomersFind(NameValueCollection query)
        {
            return Page(customers, query);
        }

        /// <summary>Adds a customer, or updates the one with the same customer_number.</summary>
        public Reply CustomerPut(NameValueCollection form)
        {
            string number = (form["customer_number"] ?? "").Trim();
            if (number.Length == 0)
                return Reply.Error(400, "customer_number is required");
            JObject customer = customers.FirstOrDefault(c => (string)c["customer_number"] == number);
            bool isNew = customer == null;
            JObject changed = isNew ? new JObject { ["id"] = lastCustomerId + 1 } : (JObject)customer.DeepClone();
            string error = SetCustomerFields(changed, form);
            if (error != null)
                return Reply.Error(400, error);
            if (isNew)
            {
                lastCustomerId++;
                customers.Add(changed);
            }
            else
            {
                customers[customers.IndexOf(customer)] = changed;
            }
            return new Reply(isNew ? 201 : 200, changed);
        }

        public Reply CustomerDelete(string key, bool byNumber)
        {
            JObject customer = FindCustomer(key, byNumber);
            if (customer == null)
                return Reply.Error(404, "Customer not found: " + key);
            customers.Remove(customer);
            return new Reply(200, customer);
        }

        /// <summary>Adds the states of the ship_to_states field (JSON array of {"name": ...}) to the customer's.</summary>
        public Reply CustomerShipToStatesPut(string key, bool byNumber, NameValueCollection form)
        {
            JObject customer = FindCustomer(key, byNumber);
            if (customer == null)
                return Reply.Error(404, "Customer not found: " + key);
            if (string.IsNullOrWhiteSpace(form["ship_to_states"]))
                return Reply.Error(400, "ship_to_states is required");
            List<string> names;
            try
            {
                names = Names(form["ship_to_states"]);
            }
            catch (JsonException)
            {
                return Reply.Error(400, "ship_to_states is not a JSON array");
            }
            var found = new List<JObject>();
            foreach (string name in names)
            {
                JObject state = Find("states", name);
                if (state == null)
                    return Reply.Error(400, "Unknown state: " + name);
                found.Add(state);
            }
            var shipTo = (JArray)customer["ship_to_states"];
            foreach (JObject state in found)
                if (!shipTo.Any(s => (int)s["id"] == (int)state["id"]))
                    shipTo.Add(StateRef(state));
            return new Reply(200, customer);
        }

        public Reply CustomerCertificates(string key, bool byNumber)
        {
            JObject customer = FindCustomer(key, byNumber);
            if (customer == null)
                return Reply.Error(404, "Customer not found: " + key);
            return new Reply(200, new JArray(certificates.Where(c => (int)c["customer_id"] == (int)customer["id"]).Select(Certificate)));
        }

        // ---- certificates ----

        public Reply CertificatesFind(NameValueCollection query)
        {
            return Page(certificates.Select(Certificate), query);
        }

        /// <summary>A rendering of the certificate as a small text document, base64 in "data".</summary>
        public Reply CertificatePreview(string id)
        {
            JObject certificate = certificates.FirstOrDefault(c => (string)c["id"] == id);
            if (certificate == null)
                return Reply.Error(404, "Certificate not found: " + id);
            JObject customer = customers.FirstOrDefault(c => (int)c["id"] == (int)certificate["customer_id"]);
            string text = "EXEMPTION CERTIFICATE " + certificate["id"] + "\n"
                + "Customer: " + certificate["customer_number"] + (customer == null ? "" : " " + customer["name"]) + "\n"
                + "Exposure zone: " + certificate["exposure_zone"]["name"] + "\n"
                + "Exempt reason: " + certificate["exempt_reason"]["name"] + "\n"
                + "Signed: " + certificate["signed_date"] + "\n"
                + "Expires: " + certificate["expiration_date"] + "\n";
            return new Reply(200, new JObject
            {
                ["id"] = certificate["id"],
                ["filename"] = certificate["filename"],
                ["mime_type"] = "text/plain",
                ["data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(text))
            });
        }

        // ---- requests ----

        public Reply RequestsFind(NameValueCollection query)
        {
            return Page(requests, query);
        }

        /// <summary>
        /// Records a certificate request for a customer with a cover letter and a delivery method
        /// (Email, Mail or Download); email delivery goes to email_address or else the customer's.
        /// exposure_zones and exempt_reasons are lists of ids or names, comma separated or a JSON array.
        /// </summary>
        public Reply RequestPost(NameValueCollection form, bool byNumber)
        {
            JObject customer = FindCustomer(form["customer"] ?? "", byNumber);
            if (customer == null)
                return Reply.Error(400, "Unknown customer: " + form["customer"]);
            JObject letter = Find("cover-letters", form["cover_letter"] ?? "");
            if (letter == null)
                return Reply.Error(400, "Unknown cover letter: " + form["cover_letter"]);
            string method = DeliveryMethods.FirstOrDefault(m => string.Equals(m, form["delivery_method"], StringComparison.OrdinalIgnoreCase));
            if (method == null)
                return Reply.Error(400, "Unknown delivery method: " + form["delivery_method"] + " (Email, Mail or Download)");
            string email = string.IsNullOrWhiteSpace(form["email_address"]) ? (string)customer["email_address"] : form["email_address"].Trim();
            if (method == "Email" && string.IsNullOrEmpty(email))
                return Reply.Error(400, "An email address is needed for delivery by email");

            var zones = new JArray();
            var reasons = new JArray();
            try
            {
                foreach (string name in Names(form["exposure_zones"]))
                {
                    JObject zone = Find("exposure-zones", name);
                    if (zone == null)
                        return Reply.Error(400, "Unknown exposure zone: " + name);
                    zones.Add(Ref(zone));
                }
                foreach (string name in Names(form["exempt_reasons"]))
                {
                    JObject reason = Find("exempt-reasons", name);
                    if (reason == null)
                        return Reply.Error(400, "Unknown exempt reason: " + name);
                    reasons.Add(Ref(reason));
                }
            }
            catch (JsonException)
            {
                return Reply.Error(400, "exposure_zones and exempt_reasons must be lists of ids or names");
            }

            // Nothing is emailed, mailed or prepared for download here: the request is only
            // recorded, and its status is set at once to Ready for Download or to Sent otherwise,
            // whereas the real service delivers the request to the customer.
            var request = new JObject
            {
                ["id"] = requests.Count == 0 ? 1 : requests.Max(r => (int)r["id"]) + 1,
                ["customer"] = new JObject { ["id"] = customer["id"], ["customer_number"] = customer["customer_number"], ["name"] = customer["name"] },
                ["cover_letter"] = new JObject { ["id"] = letter["id"], ["title"] = letter["title"] },
                ["delivery_method"] = method,
                ["email_address"] = method == "Email" ? email : null,
                ["exposure_zones"] = zones,
                ["exempt_reasons"] = reasons,
                ["status"] = method == "Download" ? "Ready" : "Sent",
                ["created"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            };
            requests.Add(request);
            return new Reply(201, request);
        }

        // ---- reference lists ----

        public Reply ListFind(string name, NameValueCollection query)
        {
            return Page(lists[name], query);
        }

        // ---- helpers ----

        /// <summary>
        /// One page of the items, sorted by sort={"field":"asc|desc"} when given:
        /// {"data":[...],"current_page":p,"per_page":n,"last_page":l,"total":t}.
        /// </summary>
        private static Reply Page(IEnumerable<JObject> items, NameValueCollection query)
        {
            int page = 1, perPage = DefaultPerPage;
            if ((query["page"] != null && (!int.TryParse(query["page"], out page) || page < 1))
                || (query["per_page"] != null && (!int.TryParse(query["per_page"], out perPage) || perPage < 1)))
                return Reply.Error(400, "page and per_page must be positive numbers");
            if (query["sort"] != null)
            {
                JObject sort;
                try
                {
                    sort = JObject.Parse(query["sort"]);
                }
                catch (JsonException)
                {
                    return Reply.Error(400, "sort must be a JSON object like {\"id\":\"desc\"}");
                }
                foreach (JProperty by in sort.Properties().Reverse())
                {
                    string field = by.Name;
                    items = string.Equals((string)by.Value, "desc", StringComparison.OrdinalIgnoreCase)
                        ? items.OrderByDescending(i => i[field] as JValue).ToList()
                        : items.OrderBy(i => i[field] as JValue).ToList();
                }
            }
            var all = items.ToList();
            return new Reply(200, new JObject
            {
                ["data"] = new JArray(all.Skip((page - 1) * perPage).Take(perPage)),
                ["current_page"] = page,
                ["per_page"] = perPage,
                ["last_page"] = Math.Max(1, (all.Count + perPage - 1) / perPage),
                ["total"] = all.Count
            });
        }

        private JObject FindCustomer(string key, bool byNumber)
        {
            return customers.FirstOrDefault(c => (string)c[byNumber ? "customer_number" : "id"] == key);
        }

        /// <summary>Finds an item of a reference list by id, name, title or initials (case-insensitive).</summary>
        private JObject Find(string list, string key)
        {
            key = key.Trim();
            return lists[list].FirstOrDefault(o => (string)o["id"] == key
                || new[] { "name", "title", "initials" }.Any(f => o[f] != null && string.Equals((string)o[f], key, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>Reads a list given as a JSON array (of {"name"}/{"id"} objects or values) or as comma-separated text.</summary>
        private static List<string> Names(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return new List<string>();
            if (text.TrimStart().StartsWith("["))
                return JArray.Parse(text).Select(t => t is JObject o ? (string)(o["name"] ?? o["initials"] ?? o["id"]) : (string)t).ToList();
            return text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        /// <summary>Sets the customer's fields from the form; country and state must be known ones. Returns an error or null.</summary>
        private string SetCustomerFields(JObject customer, NameValueCollection form)
        {
            foreach (string field in new[] { "customer_number", "name", "attn_name", "contact_name", "address_line1", "address_line2", "city", "zip", "phone_number", "fax_number", "email_address" })
                if (form[field] != null)
                    customer[field] = form[field].Trim();
            if (string.IsNullOrEmpty((string)customer["name"]))
                return "name is required";

            JObject country = null;
            if (!string.IsNullOrWhiteSpace(form["country"]))
            {
                country = Find("countries", form["country"]);
                if (country == null)
                    return "Unknown country: " + form["country"];
                customer["country"] = country.DeepClone();
            }
            if (!string.IsNullOrWhiteSpace(form["state"]))
            {
                string countryInitials = (string)(country ?? customer["country"] as JObject)?["initials"];
                JObject state = states.FirstOrDefault(s => (countryInitials == null || (string)s["country"]["initials"] == countryInitials)
                    && (string.Equals((string)s["initials"], form["state"].Trim(), StringComparison.OrdinalIgnoreCase) || string.Equals((string)s["name"], form["state"].Trim(), StringComparison.OrdinalIgnoreCase)));
                if (state == null)
                    return "Unknown state: " + form["state"] + (countryInitials == null ? "" : " in " + countryInitials);
                customer["state"] = StateRef(state);
            }
            if (customer["ship_to_states"] == null)
                customer["ship_to_states"] = new JArray();
            return null;
        }

        private static JObject StateRef(JObject state)
        {
            return new JObject { ["id"] = state["id"], ["initials"] = state["initials"], ["name"] = state["name"] };
        }

        private static JObject Ref(JObject item)
        {
            return new JObject { ["id"] = item["id"], ["name"] = item["name"] };
        }

        /// <summary>The certificate as answered: the stored one with "valid" (not expired today).</summary>
        private static JObject Certificate(JObject stored)
        {
            var certificate = (JObject)stored.DeepClone();
            certificate["valid"] = string.CompareOrdinal((string)stored["expiration_date"], DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) >= 0;
            return certificate;
        }

        /// <summary>Reads an embedded data file: a comment line, a header line, then comma-separated rows.</summary>
        private static IEnumerable<Dictionary<string, string>> Load(string name)
        {
            using (Stream stream = typeof(Store).Assembly.GetManifestResourceStream("CertCapture.Data." + name + ".csv"))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                var lines = reader.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0 && !l.StartsWith("#")).ToList();
                string[] header = lines[0].Split(',');
                return lines.Skip(1).Select(l =>
                {
                    string[] values = l.Split(',');
                    var row = new Dictionary<string, string>();
                    for (int i = 0; i < header.Length; i++)
                        row[header[i]] = i < values.Length ? values[i] : "";
                    return row;
                }).ToList();
            }
        }
    }
}
