// Replacement for the AvaTax client and service: customer, certificate and certificate-request calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Avalara.AvaTax.RestClient
{
    public partial class AvaTaxClient
    {
        /// <summary>Customers of a company.</summary>
        public FetchResult<CustomerModel> QueryCustomers(int companyId, string include, string filter, int? top, int? skip, string orderBy)
        {
            // Customers come from state kept in this process and guarded by a shared lock, unlike
            // the real AvaTax client, which sends each call as an HTTP request to the AvaTax REST
            // service; the include argument goes unused here, while the real client passes it on
            // to the service.
            Authorize();
            lock (ServiceState.Lock)
            {
                ServiceState.Company(companyId);
                return Query.Apply(ServiceState.CustomersOf(companyId).Select(CopyOf), filter, top, skip, orderBy);
            }
        }

        /// <summary>Adds customers; a code already there is an error.</summary>
        public List<CustomerModel> CreateCustomers(int companyId, List<CustomerModel> model)
        {
            Authorize();
            lock (ServiceState.Lock)
            {
                ServiceState.Company(companyId);
                var list = ServiceState.CustomersOf(companyId);
                var added = new List<CustomerModel>();
                foreach (var c in model ?? new List<CustomerModel>())
                {
                    if (string.IsNullOrWhiteSpace(c?.customerCode))
                        throw new AvaTaxError("InvalidInput", "A customer needs a customer code.");
                    if (list.Any(x => x.customerCode == c.customerCode))
                        throw new AvaTaxError("DuplicateEntry", $"Customer '{c.customerCode}' already exists in company {companyId}.");
                    var stored = new CustomerModel { customerCode = c.customerCode, exposureZones = Zones(c.exposureZones) };
                    list.Add(stored);
                    added.Add(CopyOf(stored));
                }
                return added;
            }
        }

        /// <summary>Replaces a customer's exposure zones.</summary>
        public CustomerModel UpdateCustomer(int companyId, string customerCode, CustomerModel model)
        {
            Authorize();
            lock (ServiceState.Lock)
            {
                var stored = Customer(companyId, customerCode);
                stored.exposureZones = Zones(model?.exposureZones);
                return CopyOf(stored);
            }
        }

        /// <summary>Removes a customer and its links to certificates; returns the removed customer.</summary>
        public CustomerModel DeleteCustomer(int companyId, string customerCode)
        {
            Authorize();
            lock (ServiceState.Lock)
            {
                var stored = Customer(companyId, customerCode);
                ServiceState.CustomersOf(companyId).Remove(stored);
                foreach (var c in ServiceState.Certificates.Where(x => x.CompanyId == companyId))
                    c.CustomerCodes.Remove(customerCode);
                return stored;
            }
        }

        /// <summary>Certificates of a company; include "customers" fills their customers.</summary>
        public FetchResult<CertificateModel> QueryCertificates(int companyId, string include, string filter, int? top, int? skip, string orderBy)
        {
            Authorize();
            lock (ServiceState.Lock)
            {
                ServiceState.Company(companyId);
                // Unlike QueryCustomers, this call does act on include: CopyOf fills each
                // certificate's customers when include contains "customers", with no case check.
                return Query.Apply(ServiceState.Certificates.Where(c => c.CompanyId == companyId).Select(c => CopyOf(c, include)), filter, top, skip, orderBy);
            }
        }

        /// <summary>Certificates held by one customer.</summary>
        public FetchResult<CertificateModel> ListCertificatesForCustomer(int companyId, string customerCode, string include, string filter, int? top, int? skip, string orderBy)
        {
            Authorize();
            lock (ServiceState.Lock)
            {
                Customer(companyId, customerCode);
                return Query.Apply(ServiceState.Certificates.Where(c => c.CompanyId == companyId && c.CustomerCodes.Contains(customerCode))
                    .Select(c => CopyOf(c, include)), filter, top, skip, orderBy);
            }
        }

        public CertificateModel GetCertificate(int companyId, int id, string include)
        {
            Authorize();
            lock (ServiceState.Lock)
                return CopyOf(Certificate(companyId, id), include);
        }

        /// <summary>The certificate's image, a one-page PDF with its data.</summary>
        public FileResult DownloadCertificateImage(int companyId, int id, int? page, CertificatePreviewType type)
        {
            Authorize();
            lock (ServiceState.Lock)
            {
                // The real service returns the image stored for the certificate; this stub instead
                // builds a one-page PDF from the certificate's fields and the codes of its linked
                // customers, and it ignores the page and type arguments.
                var record = Certificate(companyId, id);
                var c = record.Certificate;
                if (c.documentExists != true)
                    throw new AvaTaxError("EntityNotFoundError", $"Certificate {id} has no document.");
                string text = $"Exemption certificate {c.id}: {c.exemptionNumber}, {c.exemptionReason}, {c.exposureZone}, "
                    + $"customers {string.Join(" ", record.CustomerCodes)}, valid {c.signedDate:yyyy-MM-dd} to {c.expirationDate:yyyy-MM-dd}";
                return new FileResult { contentType = "application/pdf", filename = $"certificate_{c.id}.pdf", data = Pdf(text) };
            }
        }

        /// <summary>Certificate requests sent by a company.</summary>
        public FetchResult<CertExpressInvitationModel> ListCertExpressInvitations(int companyId, string include, string filter, int? top, int? skip, string orderBy)
        {
            Authorize();
            lock (ServiceState.Lock)
            {
                ServiceState.Company(companyId);
                // As in QueryCustomers, include goes unused here, whereas the real client sends it
                // to the service with the other query options.
                return Query.Apply(ServiceState.Invitations.Where(i => ServiceState.InvitationCompany[i] == companyId), filter, top, skip, orderBy);
            }
        }

        /// <summary>
        /// Sends certificate requests to a customer. Errors carry a JSON {"error": ...} description
        /// followed by a line end, which is how the callers read them.
        /// </summary>
        public List<CertExpressInvitationModel> CreateCertExpressInvitation(int companyId, string customerCode, List<CreateCertExpressInvitationModel> model)
        {
            Authorize();
            lock (ServiceState.Lock)
            {
                ServiceState.Company(companyId);
                if (!ServiceState.CustomersOf(companyId).Any(x => x.customerCode == customerCode))
                    throw InvitationError($"Customer '{customerCode}' was not found.");
                if (model == null || model.Count == 0)
                    throw InvitationError("No invitation was given.");
                var sent = new List<CertExpressInvitationModel>();
                foreach (var m in model)
                {
                    if (!string.IsNullOrEmpty(m.coverLetterTitle) && !ServiceState.CoverLetters.Any(c => string.Equals(c.title, m.coverLetterTitle, StringComparison.OrdinalIgnoreCase)))
                        throw InvitationError($"Cover letter '{m.coverLetterTitle}' does not exist.");
                    if (string.Equals(m.deliveryMethod, "Email", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(m.recipient))
                        throw InvitationError("An email invitation needs a recipient.");
                    var invitation = new CertExpressInvitationModel
                    {
                        id = ServiceState.NextInvitationId++,
                        customerCode = customerCode,
                        recipient = m.recipient,
                        coverLetterTitle = m.coverLetterTitle,
                        deliveryMethod = m.deliveryMethod,
                        status = "Sent",
                        requestDate = DateTime.UtcNow
                    };
                    ServiceState.Invitations.Add(invitation);
                    ServiceState.InvitationCompany[invitation] = companyId;
                    sent.Add(invitation);
                }
                return sent;
            }
        }

        public FetchResult<CoverLetterModel> ListCoverLetters(string filter, int? top, int? skip, string orderBy)
        {
            Authorize();
            return Query.Apply(ServiceState.CoverLetters, filter, top, skip, orderBy);
        }

        public FetchResult<ExposureZoneModel> ListCertificateExposureZones(string filter, int? top, int? skip, string orderBy)
        {
            Authorize();
            return Query.Apply(ServiceState.ExposureZones.Select(z => new ExposureZoneModel { id = z.id, name = z.name, country = z.country, region = z.region }),
                filter, top, skip, orderBy);
        }

        public FetchResult<ExemptionReasonModel> ListCertificateExemptReasons(string filter, int? top, int? skip, string orderBy)
        {
            Authorize();
            return Query.Apply(ServiceState.ExemptReasons, filter, top, skip, orderBy);
        }

        static CustomerModel Customer(int companyId, string customerCode)
        {
            ServiceState.Company(companyId);
            var c = ServiceState.CustomersOf(companyId).FirstOrDefault(x => x.customerCode == customerCode);
            if (c == null)
                throw new AvaTaxError("EntityNotFoundError", $"Customer '{customerCode}' was not found in company {companyId}.");
            return c;
        }

        static CertificateRecord Certificate(int companyId, int id)
        {
            ServiceState.Company(companyId);
            var c = ServiceState.Certificates.FirstOrDefault(x => x.CompanyId == companyId && x.Certificate.id == id);
            if (c == null)
                throw new AvaTaxError("EntityNotFoundError", $"Certificate {id} was not found in company {companyId}.");
            return c;
        }

        /// <summary>The known zones of the given ids, named as in exposurezones.csv; an unknown id is an error.</summary>
        static List<ExposureZoneModel> Zones(List<ExposureZoneModel> zones) =>
            (zones ?? new List<ExposureZoneModel>()).Select(z =>
            {
                var known = ServiceState.ExposureZones.FirstOrDefault(x => x.id == z.id);
                if (known == null) throw new AvaTaxError("InvalidInput", $"Exposure zone {z.id} does not exist.");
                return new ExposureZoneModel { id = known.id, name = known.name, country = known.country, region = known.region };
            }).GroupBy(z => z.id).Select(g => g.First()).ToList();

        static CustomerModel CopyOf(CustomerModel c) =>
            new CustomerModel { customerCode = c.customerCode, exposureZones = Zones(c.exposureZones) };

        static CertificateModel CopyOf(CertificateRecord r, string include)
        {
            var c = Clone(r.Certificate);
            if ((include ?? "").IndexOf("customers", StringComparison.OrdinalIgnoreCase) >= 0)
                c.customers = r.CustomerCodes.Select(code => CopyOf(Customer(r.CompanyId, code))).ToList();
            return c;
        }

        static AvaTaxError InvitationError(string message) =>
            new AvaTaxError("InvalidInput", message, JsonConvert.SerializeObject(new { error = message }) + "\n");

        /// <summary>A one-page PDF showing one line of text.</summary>
        static byte[] Pdf(string text)
        {
            string content = "BT /F1 10 Tf 40 750 Td (" + text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
