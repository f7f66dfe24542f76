/*
 * Describes one HL7 segment read from the segments schema and supplies a readable name for it. Its
 * child parts are fields: GetChildParts builds an XField for each given part reference by looking
 * its name up in the fields schema, under a lock on the segments schema root.
 * SequenceHostingElement finds the segment's complex type through ContentTypeName and caches it.
 * Description maps Name to text through the static GetDescription table and caches the result, and
 * DescriptionAndGroup adds GroupName in brackets when one is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DravaZo.HL7Descriptions
{
    public class XSegment : XBasePart
    {
        /// <summary>
        /// Empty means not looked up yet. GetDescription also returns empty for an unknown code, so
        /// such segments repeat the lookup on every read of Description.
        /// </summary>
        string description = "";
        /// <summary>
        /// Passes all four arguments unchanged to the XBasePart constructor.
        /// </summary>
        public XSegment(XsdManager xsdManager, XElement childElement, int min, int max) : base(xsdManager, childElement, min, max)
        {
        }

        /// <summary>
        /// The segments schema root, where a segment's own definition and complex type are
        /// searched.
        /// </summary>
        public override XElement RootElement
        {
            get { return xsdManager.SegmentRootElement; }
        }

        /// <summary>
        /// A segment's children are fields, so their definitions come from the fields schema rather
        /// than the segments one.
        /// </summary>
        public override XElement ChildRootElement
        {
            get { return xsdManager.FieldsRootElement; }
        }

        /// <summary>
        /// Builds one XField per reference, in the order given, using that reference's Min and Max.
        /// An empty list adds nothing and returns childParts as it stands.
        /// </summary>
        public override List<XBasePart> GetChildParts(List<XPartReference> partReferences)
        {
            // RootElement is the manager's SegmentRootElement, so XSegments sharing one manager
            // lock the same object and build children one at a time. childParts is appended to
            // inside this lock.
            lock (RootElement)
            {
                // When GetSequenceElements yields null, the references are ignored and childParts
                // is returned unchanged.
                var sequenceElement = this.GetSequenceElements();
                if (sequenceElement != null)
                {
                    // Runs once per reference, so a duplicated reference yields two fields.
                    foreach (var partReference in partReferences)
                    {
                        XElement element = Helper.GetElementByName(ChildRootElement, partReference.RefName);
                        var part = new XField(xsdManager, element, partReference.Min, partReference.Max);
                        // Appended, not replaced: each call adds to whatever childParts already
                        // holds, and that same list object is returned.
                        childParts.Add(part);
                    }
                }                
                return childParts;
            }
        }
        /// <summary>
        /// Searches the segments schema for the complex type named by ContentTypeName and keeps it
        /// in the inherited field, so later calls skip the search. A null result is not remembered,
        /// so a missing type is searched for again on each call.
        /// </summary>
        public override XElement SequenceHostingElement()
        {
            if (sequenceHostingElement == null)
            {
                sequenceHostingElement = Helper.GetComplexTypeByName(RootElement, ContentTypeName);
            }
            return sequenceHostingElement;
        }

        

        /// <summary>
        /// Set from outside this class; here only DescriptionAndGroup reads it.
        /// </summary>
        public string GroupName { get; set; }

        public override string Description
        {
            get
            {
                // Computed from Name on the first read and reused after that.
                if (description == "")
                {
                    description = GetDescription(Name);
                }
                return description;
            }
        }

        /// <summary>
        /// Description plus the group in brackets when GroupName is set. For example, a PID segment
        /// with GroupName "PATIENT" gives "Patient Identification (PATIENT)". With GroupName null
        /// or empty it gives just "Patient Identification".
        /// </summary>
        public string DescriptionAndGroup
        {
            get
            {
                return this.Description + (!string.IsNullOrEmpty(GroupName) ? " (" + GroupName + ")" : "");
            }
        }

        /// <summary>
        /// Static table from segment code to readable text. Description calls it with Name, and it
        /// needs no instance or schema.
        /// </summary>
        public static string GetDescription(string name)
        {
            string description = "";
            // The match is ordinal and case-sensitive on the whole string, so "pid" or "PID " get
            // no description. A code that isn't listed, and a null name, fall through every case
            // and leave the result empty. Case labels must be unique, so adding a code that is
            // already present will not compile. The order of the cases has no effect on the
            // result.
            switch (name)
            {
                // ACK is listed ahead of ABS. The list is broadly alphabetical, but nothing
                // depends on that.
                case "ACK":
                   description = "Acknowledgment";
                    break;
                case "ABS":
                   description = "Abstract";
                    break;
                case "ACC":
                   description = "Accident";
                    break;
                case "ADD":
                   description = "Addendum";
                    break;
                case "ADJ":
                   description = "Adjustment";
                    break;
                case "AFF":
                   description = "Professional Affiliation";
                    break;
                case "AIG":
                   description = "Appointment Information - General Resource";
                    break;
                case "AIL":
                   description = "Appointment Information - Location Resource";
                    break;
                case "AIP":
                   description = "Appointment Information - Personnel Resource";
                    break;
                case "AIS":
                   description = "Appointment Information";
                    break;
                case "AL1":
                   description = "Patient Allergy Information";
                    break;
                case "APR":
                   description = "Appointment Preferences";
                    break;
                case "ARQ":
                   description = "Appointment Request";
                    break;
                case "ARV":
                   description = "Access Restriction";
                    break;
                case "AUT":
                   description = "Authorization Information";
                    break;
                case "BHS":
                   description = "Batch Header";
                    break;
                case "BLC":
                   description = "Blood Code";
                    break;
                case "BLG":
                   description = "Billing";
                    break;
                case "BPO":
                   description = "Blood product order";
                    break;
                case "BPX":
                   description = "Blood product dispense status";
                    break;
                case "BTS":
                   description = "Batch Trailer";
                    break;
                case "BTX":
                   description = "Blood Product Transfusion/Disposition";
                    break;
                case "BUI":
                   description = "Blood Unit Information";
                    break;
                case "CDM":
                   description = "Charge Description Master";
                    break;
                case "CER":
                   description = "Certificate Detail";
                    break;
                // Codes may end in a digit, as CM0 to CM2 do. Each is its own label, so an
                // unlisted variant such as CM3 returns the empty string.
                case "CM0":
                   description = "Clinical Study Master";
                    break;
                case "CM1":
                   description = "Clinical Study Phase Master";
                    break;
                case "CM2":
                   description = "Clinical Study Schedule Master";
                    break;
                case "CNS":
                   description = "Clear Notification";
                    break;
                case "CON":
                   description = "Consent Segment";
                    break;
                case "CSP":
                   description = "Clinical Study Phase";
                    break;
                case "CSR":
                   description = "Clinical Study Registration";
                    break;
                case "CSS":
                   description = "Clinical Study Data Schedule Segment";
                    break;
                case "CTD":
                   description = "Contact Data";
                    break;
                case "CTI":
                   description = "Clinical Trial Identification";
                    break;
                case "CTR":
                   description = "Contract Master Outbound";
                    break;
                case "DB1":
                   description = "Disability";
                    break;
                case "DEV":
                   description = "Device";
                    break;
                case "DG1":
                   description = "Diagnosis";
                    break;
                case "DMI":
                   description = "DRG Master File Information";
                    break;
                case "DON":
                   description = "Donation";
                    break;
                case "DPS":
                   description = "Diagnosis And Procedure Code";
                    break;
                case "DRG":
                   description = "Diagnosis Related Group";
                    break;
                case "DSC":
                   description = "Continuation Pointer";
                    break;
                case "DSP":
                   description = "Display Data";
                    break;
                case "DST":
                   description = "Transport Destination";
                    break;
                case "ECD":
                   description = "Equipment Command";
                    break;
                case "ECR":
                   description = "Equipment Command Response";
                    break;
                case "EDU":
                   description = "Educational Detail";
                    break;
                case "EQP":
                   description = "Equipment/log Service";
                    break;
                case "EQU":
                   description = "Equipment Detail";
                    break;
                case "ERR":
                   description = "Error";
                    break;
                case "EVN":
                   description = "Event Type";
                    break;
                case "FAC":
                   description = "Facility";
                    break;
                case "FHS":
                   description = "File Header";
                    break;
                case "FT1":
                   description = "Financial Transaction";
                    break;
                case "FTS":
                   description = "File Trailer";
                    break;
                case "GOL":
                   description = "Goal Detail";
                    break;
                case "GP1":
                   description = "Grouping/Reimbursement - Visit";
                    break;
                case "GP2":
                   description = "Grouping/Reimbursement - Procedure Line Item";
                    break;
                case "GT1":
                   description = "Guarantor";
                    break;
                case "IAM":
                   description = "Patient Adverse Reaction Information";
                    break;
                case "IAR":
                   description = "Allergy Reaction";
                    break;
                case "IIM":
                   description = "Inventory Item Master";
                    break;
                case "ILT":
                   description = "Material Lot";
                    break;
                case "IN1":
                   description = "Insurance";
                    break;
                case "IN2":
                   description = "Insurance Additional Information";
                    break;
                case "IN3":
                   description = "Insurance Additional Information, Certification";
                    break;
                case "INV":
                   description = "Inventory Detail";
                    break;
                case "IPC":
                   description = "Imaging Procedure Control Segment";
                    break;
                case "IPR":
                   description = "Invoice Processing Results";
                    break;
                case "ISD":
                   description = "Interaction Status Detail";
                    break;
                case "ITM":
                   description = "Material Item";
                    break;
                case "IVC":
                   description = "Invoice Segment";
                    break;
                case "IVT":
                   description = "Material Location LAN Language Detail";
                    break;
                case "LAN":
                   description = "Language Detail";
                    break;
                case "LCC":
                   description = "Location Charge Code";
                    break;
                case "LCH":
                   description = "Location Characteristic";
                    break;
                case "LDP":
                   description = "Location Department";
                    break;
                case "LOC":
                   description = "Location Identification";
                    break;
                case "LRL":
                   description = "Location Relationship";
                    break;
                case "MCP":
                   description = "Master File Coverage Policy";
                    break;
                case "MFA":
                   description = "Master File Acknowledgment";
                    break;
                case "MFE":
                   description = "Master File Entry";
                    break;
                case "MFI":
                   description = "Master File Identification";
                    break;
                case "MRG":
                   description = "Merge Patient Information";
                    break;
                case "MSA":
                   description = "Message Acknowledgment";
                    break;
                // The lookup uses only Name, so every MSH segment gets "Message Header" whatever
                // group it sits in; only DescriptionAndGroup tells such segments apart.
                case "MSH":
                   description = "Message Header";
                    break;
                case "NCK":
                   description = "System Clock";
                    break;
                case "NDS":
                   description = "Notification Detail";
                    break;
                case "NK1":
                   description = "Next of Kin / Associated Parties";
                    break;
                case "NPU":
                   description = "Bed Status Update";
                    break;
                case "NSC":
                   description = "Application Status Change";
                    break;
                case "NST":
                   description = "Application control level statistics";
                    break;
                case "NTE":
                   description = "Notes and Comments";
                    break;
                case "OBR":
                   description = "Observation Request";
                    break;
                case "OBX":
                   description = "Observation/Result";
                    break;
                case "ODS":
                   description = "Dietary Orders, Supplements, and Preferences";
                    break;
                case "ODT":
                   description = "Diet Tray Instructions";
                    break;
                case "OH1":
                   description = "Person Employment Status";
                    break;
                case "OH2":
                   description = "Past Or Present Job";
                    break;
                case "OH3":
                   description = "Usual Work";
                    break;
                case "OH4":
                   description = "Combat Zone Work";
                    break;
                // Several codes differ only in their last digit, as OM1 to OM7 do. A wrong digit
                // silently yields another segment's text or the empty string.
                case "OM1":
                   description = "General Segment";
                    break;
                case "OM2":
                   description = "Numeric Observation";
                    break;
                case "OM3":
                   description = "Categorical Service/Test/Observation";
                    break;
                case "OM4":
                   description = "Observations that Require Specimens";
                    break;
                case "OM5":
                   description = "Observation Batteries (Sets)";
                    break;
                case "OM6":
                   description = "Observations that are Calculated from Other Observations";
                    break;
                case "OM7":
                   description = "Additional Basic Attributes";
                    break;
                case "OMC":
                   description = "Supporting Clinical Information";
                    break;
                case "ORC":
                   description = "Common Order";
                    break;
                case "ORG":
                   description = "Practitioner Organization Unit";
                    break;
                case "OVR":
                   description = "Override Segment";
                    break;
                case "PAC":
                   description = "Shipment Package";
                    break;
                case "PCE":
                   description = "Patient Charge Cost Center Exceptions";
                    break;
                case "PCR":
                   description = "Possible Causal Relationship";
                    break;
                case "PD1":
                   description = "Patient Additional Demographic";
                    break;
                case "PDA":
                   description = "Patient Death and Autopsy";
                    break;
                case "PDC":
                   description = "Product Detail Country";
                    break;
                case "PEO":
                   description = "Product Experience Observation";
                    break;
                case "PES":
                   description = "Product Experience Sender";
                    break;
                case "PID":
                   description = "Patient Identification";
                    break;
                case "PKG":
                   description = "Item Packaging";
                    break;
                case "PM1":
                   description = "Payer Master File";
                    break;
                case "PMT":
                   description = "Payment Information";
                    break;
                case "PR1":
                   description = "Procedures";
                    break;
                case "PRA":
                   description = "Practitioner Detail";
                    break;
                case "PRB":
                   description = "Problem Details";
                    break;
                case "PRC":
                   description = "Pricing";
                    break;
                case "PRD":
                   description = "Provider Data";
                    break;
                case "PRT":
                   description = "Participation Information";
                    break;
                case "PSG":
                   description = "Product/Service Group";
                    break;
                case "PSH":
                   description = "Product Summary Header";
                    break;
                case "PSL":
                   description = "Product/Service Line Item";
                    break;
                case "PSS":
                   description = "Product/Service Section";
                    break;
                case "PTH":
                   description = "Pathway";
                    break;
                case "PV1":
                   description = "Patient Visit";
                    break;
                case "PV2":
                   description = "Patient Visit - Additional Information";
                    break;
                case "PYE":
                   description = "Payee Information";
                    break;
                case "QAK":
                   description = "Query Acknowledgment";
                    break;
                case "QID":
                   description = "Query Identification";
                    break;
                case "QPD":
                   description = "Query Parameter Definition";
                    break;
                case "QRD":
                   description = "Original-Style Query Definition";
                    break;
                case "QRF":
                   description = "Original style query filter";
                    break;
                case "QRI":
                   description = "Query Response Instance";
                    break;
                case "RCP":
                   description = "Response Control Parameter";
                    break;
                case "RDF":
                   description = "Table Row Definition";
                    break;
                case "RDT":
                   description = "Table Row Data";
                    break;
                case "REL":
                   description = "Clinical Relationship Segment";
                    break;
                case "RF1":
                   description = "Referral Information";
                    break;
                case "RFI":
                   description = "Request for Information";
                    break;
                case "RGS":
                   description = "Resource Group";
                    break;
                case "RMI":
                   description = "Risk Management Incident";
                    break;
                case "ROL":
                   description = "Role";
                    break;
                case "RQ1":
                   description = "Requisition Detail-1";
                    break;
                case "RQD":
                   description = "Requisition Detail";
                    break;
                case "RXA":
                   description = "Pharmacy/Treatment Administration";
                    break;
                case "RXC":
                   description = "Pharmacy/Treatment Component Order";
                    break;
                case "RXD":
                   description = "Pharmacy/Treatment Dispense";
                    break;
                case "RXE":
                   description = "Pharmacy/Treatment Encoded Order";
                    break;
                case "RXG":
                   description = "Pharmacy/Treatment Give";
                    break;
                case "RXO":
                   description = "Pharmacy/Treatment Order";
                    break;
                case "RXR":
                   description = "Pharmacy/Treatment Route";
                    break;
                case "RXV":
                   description = "Pharmacy/Treatment Infusion";
                    break;
                case "SAC":
                   description = "Specimen Container detail";
                    break;
                case "SCD":
                   description = "Anti-Microbial Cycle Data";
                    break;
                case "SCH":
                   description = "Scheduling Activity Information";
                    break;
                case "SCP":
                   description = "Sterilizer Configuration Notification (Anti-Microbial Devices)";
                    break;
                case "SDD":
                   description = "Sterilization Device Data";
                    break;
                case "SFT":
                   description = "Software Segment";
                    break;
                case "SGH":
                   description = "Segment Group Header";
                    break;
                case "SGT":
                   description = "Segment Group Trailer";
                    break;
                case "SHP":
                   description = "Shipment";
                    break;
                case "SID":
                   description = "Substance Identifier";
                    break;
                case "SLT":
                   description = "Sterilization Lot";
                    break;
                case "SPM":
                   description = "Specimen";
                    break;
                case "STF":
                   description = "Staff Identification";
                    break;
                case "STZ":
                   description = "Sterilization Parameter";
                    break;
                case "TCC":
                   description = "Test Code Configuration";
                    break;
                case "TCD":
                   description = "Test Code Detail";
                    break;
                case "TQ1":
                   description = "Timing/Quantity";
                    break;
                case "TQ2":
                   description = "Timing/Quantity Relationship";
                    break;
                case "TXA":
                   description = "Transcription Document Header";
                    break;
                case "UAC":
                   description = "User Authentication Credential";
                    break;
                case "UB1":
                   description = "UB82";
                    break;
                case "UB2":
                   description = "UB92 Data";
                    break;
                case "URD":
                   description = "Results/update Definition";
                    break;
                case "URS":
                   description = "Unsolicited Selection";
                    break;
                case "VAR":
                   description = "Variance";
                    break;
                case "VND":
                   description = "Purchasing Vendor";
                    break;
                // In HL7, codes starting with Z are locally defined segments. The ZU entries give
                // texts for such site-specific segments, and any other Z code gets no description.
                case "ZU1":
                   description = "Additional PV info";
                    break;
                case "ZU3":
                   description = "Attendance Details";
                    break;
                case "ZU4":
                   description = "Waiting List";
                    break;
                case "ZU6":
                   description = "Labour & Delivery";
                    break;
                case "ZU7":
                   description = "Birth Details";
                    break;
                case "ZU8":
                   description = "Miscellaneous Demographic Details";
                    break;
            }

            // Empty when no case matched. Description treats that as not yet looked up and calls
            // again on its next read.
            return description;
        }
    }
}
