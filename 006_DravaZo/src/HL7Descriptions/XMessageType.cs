/*
 * Describes one message type held in an XML Schema: it turns a message-structure name such as
 * ADT^A01 or ADT_A01 into readable text, lists the trigger events that go with a three-letter
 * message code, and flattens the schema's NAME.CONTENT sequences into an ordered list of segments
 * with occurrence bounds and group paths. The class builds on XBasePart. RootElement returns the
 * schema root handed to the constructor, and ChildRootElement returns the manager's data-types
 * root, which GetChildParts and SequenceHostingElement search. Description and the segment list
 * are worked out on first use and cached in instance fields. The two static helpers keep no state
 * and need no instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DravaZo.HL7Descriptions
{
    /// <summary>
    /// Each instance works with two XML roots. The message schema root arrives through the
    /// constructor, and the data-types root is read through xsdManager. The element passed to the
    /// base is a third element, used together with the min and max occurrence bounds.
    /// </summary>
    public class XMessageType : XBasePart
    {
        /// <summary>
        /// Schema root that GetAllSegments and GetItems search for NAME.CONTENT complex types.
        /// RootElement exposes it, and GetChildParts locks on it, so every instance built on the
        /// same root object shares that lock.
        /// </summary>
        private readonly XElement rootElement;
        /// <summary>
        /// Cache for Description, where the empty string means "not computed yet". The lookup falls
        /// back to the name, so the cache stays empty only when Name itself is empty, and in that
        /// case the lookup simply runs again on the next read.
        /// </summary>
        private string description = "";
        /// <summary>
        /// Not assigned anywhere in this class, so DataTypeName here always reports "not defined".
        /// SequenceHostingElement uses that same string as the complex-type name it searches for in
        /// the data-types root.
        /// </summary>
        private readonly string dataTypeName = "not defined";
        /// <summary>
        /// Result cache for GetAllSegments, filled by GetItems in schema order. An empty list
        /// counts as "not built", so a message type whose schema yields no segments is scanned
        /// again on every call.
        /// </summary>
        private readonly List<XSegment> segments = new();

        /// <summary>
        /// The child element goes to the base together with min and max, while the root element is
        /// kept only here. The two can be different elements, so RootElement is not the element the
        /// base part was built from.
        /// </summary>
        public XMessageType(XsdManager xsdManager, XElement rootElement, XElement childElement, int min,
            int max) : base(xsdManager,
            childElement, min, max)
        {
            this.rootElement = rootElement;
        }


        /// <summary>
        /// Overrides the base so that NAME.CONTENT types are looked up in the message schema root
        /// handed in at construction, not in the data-types root.
        /// </summary>
        public override XElement RootElement => rootElement;

        /// <summary>
        /// Evaluated through xsdManager on every read rather than stored in a field, so it always
        /// returns whatever data-types root the manager holds at that moment.
        /// </summary>
        public override XElement ChildRootElement => xsdManager.DataTypesRootElement;

        /// <summary>
        /// Turns each part reference into an XComponent by looking up its RefName among the data
        /// types and copying the reference's Min and Max onto the new component. Nothing is added
        /// when GetSequenceElements returns null. The components are appended to the inherited
        /// childParts list, and that same list object is returned, so its contents keep whatever
        /// earlier calls put there.
        /// </summary>
        public override List<XBasePart> GetChildParts(List<XPartReference> partReferences)
        {
            // Lock object is the schema root, so calls on any instances that share that root
            // object run one at a time here. This also keeps two threads from appending to one
            // instance's childParts at once inside this method.
            lock (RootElement)
            {
                // Works only as a gate. The parts themselves come from partReferences, and this
                // test decides only whether any of them are added.
                if (GetSequenceElements() != null)
                {
                    foreach (var partReference in partReferences)
                    {
                        // Searches the data-types root (ChildRootElement), not the message root,
                        // by the reference's name. For example, a RefName of "XPN" is looked up
                        // among the data-type definitions.
                        var elementByName = Helper.GetElementByName(ChildRootElement, partReference.RefName);

                        // Occurrence bounds come from the reference and not from the found
                        // definition. The same data type can therefore appear with different Min
                        // and Max values at different places in a message.
                        var xcomponent = new XComponent(xsdManager, elementByName, partReference.Min,
                            partReference.Max);

                        childParts.Add(xcomponent);
                    }
                }

                // The caller receives the instance's own childParts list, not a copy, so changes
                // the caller makes to it change this part's children.
                return childParts;
            }
        }

        /// <summary>
        /// Looks up the complex type named by DataTypeName in the data-types root and keeps it in
        /// the inherited sequenceHostingElement field. Only a non-null result is cached. A lookup
        /// that finds nothing leaves the field null, so the next call repeats the search.
        /// </summary>
        public override XElement SequenceHostingElement()
        {
            if (sequenceHostingElement == null)
            {
                sequenceHostingElement = Helper.GetComplexTypeByName(ChildRootElement, DataTypeName);
            }

            return sequenceHostingElement;
        }

        /// <summary>
        /// Filled from GetMessageTypeDescription on first read and reused afterwards. For example,
        /// Name "ADT_A04" gives "Register a patient" on the first read, and later reads return the
        /// stored string without running the switch again.
        /// </summary>
        public override string Description
        {
            get
            {
                // Empty is the "not computed" marker. Because the lookup falls back to the name
                // itself, any non-empty Name fills the cache on the first read.
                if (description == "")
                {
                    description = GetMessageTypeDescription(Name);
                }

                return description;
            }
        }

        /// <summary>
        /// Maps a message-structure name to text with one exact switch. The caret separator is
        /// first turned into an underscore, so "ADT^A08" and "ADT_A08" both return "Update patient
        /// information". A name that matches no case comes back unchanged, caret included, so
        /// "ZZZ^Z01" returns "ZZZ^Z01". A null name throws NullReferenceException at the Replace
        /// call.
        /// </summary>
        public static string GetMessageTypeDescription(string name)
        {
            // Starts empty so the check after the switch can tell whether any case matched. Every
            // case below assigns non-blank text.
            var description = "";
            // Only carets are rewritten, and C# string switches compare ordinally and
            // case-sensitively. As a result "adt^a08" or "ADT-A08" match no case and are returned
            // exactly as given.
            switch (name.Replace("^", "_"))
            {
                // A bare ACK without a trigger event has its own key. "ACK^A01" becomes "ACK_A01"
                // and matches a later case instead of this one, so "ACK" alone is the only input
                // that yields "Acknowledgment".
                case "ACK":
                    description = "Acknowledgment";
                    break;
                // Keys from here on are a three-letter message code, an underscore and a trigger
                // event. Their order is not sorted, which changes nothing, because the switch
                // picks a case by string equality rather than position. For example, "ADR^A19"
                // returns "Patient Query - Response", and the later ACK_A19 case repeats that
                // text.
                case "ADR_A19":
                    description = "Patient Query - Response";
                    break;
                case "ADT_A13":
                    description = "Cancel discharge/end visit";
                    break;
                // Worked example for the ADT keys: "ADT^A04" becomes "ADT_A04" and lands here,
                // returning "Register a patient". The same trigger events come back later under
                // ACK_ keys, so "ACK^A04" gives the same text.
                case "ADT_A04":
                    description = "Register a patient";
                    break;
                case "ADT_A08":
                    description = "Update patient information";
                    break;
                case "ADT_A01":
                    description = "Admit/visit notification";
                    break;
                case "ADT_A02":
                    description = "Transfer a patient";
                    break;
                case "ADT_A03":
                    description = "Discharge/end visit";
                    break;
                case "ADT_A28":
                    description = "Add person information";
                    break;
                case "ADT_A14":
                    description = "Pending admit";
                    break;
                case "ADT_A05":
                    description = "Pre-admit a patient";
                    break;
                case "ADT_A31":
                    description = "Update person information";
                    break;
                case "ADT_A07":
                    description = "Change an inpatient to an outpatient";
                    break;
                case "ADT_A06":
                    description = "Change an outpatient to an inpatient";
                    break;
                case "ADT_A11":
                    description = "Cancel admit/visit notification";
                    break;
                case "ADT_A10":
                    description = "Patient arriving - tracking";
                    break;
                case "ADT_A09":
                    description = "Patient departing - tracking";
                    break;
                case "ADT_A12":
                    description = "Cancel transfer";
                    break;
                case "ADT_A15":
                    description = "Pending transfer";
                    break;
                case "ADT_A16":
                    description = "Pending discharge";
                    break;
                case "ADT_A17":
                    description = "Swap patients";
                    break;
                case "ADT_A18":
                    // Text is returned word for word, parenthetical notes included. "ADT^A18"
                    // therefore yields the whole string ending in "(for backward compatibility
                    // only)", and callers that display it get the note too.
                    description = "Merge patient information (for backward compatibility only)";
                    break;
                case "ADT_A20":
                    description = "Bed status update";
                    break;
                case "ADT_A32":
                    description = "Cancel patient arriving - tracking";
                    break;
                case "ADT_A33":
                    description = "Cancel patient departing - tracking";
                    break;
                case "ADT_A27":
                    description = "Cancel pending admit";
                    break;
                case "ADT_A25":
                    description = "Cancel pending discharge";
                    break;
                case "ADT_A26":
                    description = "Cancel pending transfer";
                    break;
                case "ADT_A23":
                    description = "Delete a patient record";
                    break;
                case "ADT_A29":
                    description = "Delete person information";
                    break;
                case "ADT_A21":
                    description = "Patient goes on a leave of absence";
                    break;
                case "ADT_A22":
                    description = "Patient returns from a leave of absence";
                    break;
                case "ADT_A24":
                    description = "Link patient information";
                    break;
                case "ADT_A35":
                    description = "Merge patient information - account number only (for backward compati";
                    break;
                case "ADT_A36":
                    description = "Merge patient information - patient ID and account number (for backwa";
                    break;
                case "ADT_A34":
                    description = "Merge patient information - patient ID only (for backward compatibili";
                    break;
                case "ADT_A30":
                    description = "Merge person information (for backward compatibility only)";
                    break;
                case "ADT_A48":
                    description = "Change alternate patient ID (for backward compatibility only)";
                    break;
                case "ADT_A49":
                    description = "Change patient account number";
                    break;
                case "ADT_A46":
                    description = "Change patient ID (for backward compatibility only)";
                    break;
                case "ADT_A47":
                    description = "Change patient identifier list";
                    break;
                case "ADT_A37":
                    description = "Unlink patient information";
                    break;
                case "ADT_A38":
                    description = "Cancel pre-admit";
                    break;
                case "ADT_A41":
                    description = "Merge account - patient account number";
                    break;
                case "ADT_A40":
                    description = "Merge patient - patient identifier list";
                    break;
                case "ADT_A39":
                    description = "Merge person - patient ID (for backward compatibility only)";
                    break;
                case "ADT_A42":
                    description = "Merge visit - visit number";
                    break;
                case "ADT_A44":
                    description = "Move account information - patient account number";
                    break;
                case "ADT_A43":
                    description = "Move patient information - patient identifier list";
                    break;
                case "ADT_A45":
                    description = "Move visit information - visit number";
                    break;
                case "ADT_A51":
                    description = "Change alternate visit ID";
                    break;
                case "ADT_A50":
                    description = "Change visit number";
                    break;
                case "ADT_A52":
                    description = "Cancel leave of absence for a patient";
                    break;
                case "ADT_A53":
                    description = "Cancel patient returns from a leave of absence";
                    break;
                case "ADT_A55":
                    description = "Cancel change attending doctor";
                    break;
                case "ADT_A54":
                    description = "Change attending doctor";
                    break;
                case "ADT_A60":
                    description = "Update allergy information";
                    break;
                case "ADT_A62":
                    description = "Cancel change consulting doctor";
                    break;
                case "ADT_A61":
                    description = "Change consulting doctor";
                    break;
                // Keys for the BAR code: "BAR^P01" gives "Add patient accounts".
                // GetSuitableMSH92("BAR") returns P01, P02, P05, P06, P10 and P12 from its own
                // array, which lists the same events as the cases here.
                case "BAR_P01":
                    description = "Add patient accounts";
                    break;
                case "BAR_P02":
                    description = "Purge patient accounts";
                    break;
                case "BAR_P05":
                    description = "Update account";
                    break;
                case "BAR_P06":
                    description = "End account";
                    break;
                case "BAR_P10":
                    description = "Transmit Ambulatory Payment Classification(APC)";
                    break;
                case "BAR_P12":
                    description = "Update Diagnosis/Procedure";
                    break;
                // Blood-product keys differ in both code and event: "BTS^O31" gives "Blood product
                // transfusion/disposition" and "BRT^O32" gives the acknowledgment text.
                // GetSuitableMSH92 keeps each code separate, so "BPS" returns only O29.
                case "BPS_O29":
                    description = "Blood product dispense status";
                    break;
                case "BRP_O30":
                    description = "Blood product dispense status acknowledgment";
                    break;
                case "BRT_O32":
                    description = "Blood product transfusion/disposition acknowledgment";
                    break;
                case "BTS_O31":
                    description = "Blood product transfusion/disposition";
                    break;
                // Clinical-trial keys for the CRM code. "CRM^C01" returns "Register a patient on a
                // clinical trial". GetSuitableMSH92("CRM") lists the events in its array order,
                // C02, C06, C07, C03, C05, C04, C08, C01, so the list it returns is not sorted.
                case "CRM_C02":
                    description = "Cancel a patient registration on clinical trial (for clerical mistakes onl";
                    break;
                case "CRM_C06":
                    description = "Cancel patient entering a phase (clerical mistake)";
                    break;
                case "CRM_C07":
                    description = "Correct/update phase information";
                    break;
                case "CRM_C03":
                    description = "Correct/update registration information";
                    break;
                case "CRM_C05":
                    description = "Patient enters phase of clinical trial";
                    break;
                case "CRM_C04":
                    description = "Patient has gone off a clinical trial";
                    break;
                case "CRM_C08":
                    description = "Patient has gone off phase of clinical trial";
                    break;
                case "CRM_C01":
                    description = "Register a patient on a clinical trial";
                    break;
                // CSU shares the C-numbered events with CRM but covers C09 to C12. The first three
                // characters fully decide the code, so GetSuitableMSH92("CSU") returns C09, C11,
                // C10, C12 and none of the CRM events.
                case "CSU_C09":
                    description = "Automated time intervals for reporting, like monthly";
                    break;
                case "CSU_C11":
                    description = "Patient completes a phase of the clinical trial";
                    break;
                case "CSU_C10":
                    description = "Patient completes the clinical trial";
                    break;
                case "CSU_C12":
                    description = "Update/correction of patient order/result information";
                    break;
                // DFT_P03 and DFT_P11 share a code, while DOC_T12 between them has another code.
                // Because of that, GetSuitableMSH92("DFT") returns P03 and P11 only.
                case "DFT_P03":
                    description = "Post detail financial transaction";
                    break;
                case "DOC_T12":
                    description = "Document Query - Response";
                    break;
                case "DFT_P11":
                    description = "Post Detail Financial Transactions - New";
                    break;
                case "EAC_U07":
                    description = "Automated equipment command";
                    break;
                case "EAN_U09":
                    description = "Automated equipment notification";
                    break;
                case "EAR_U08":
                    description = "Automated equipment response";
                    break;
                // Ten EHC keys follow, from E01 to E24. GetSuitableMSH92("EHC") returns E01, E02,
                // E04, E10, E12, E13, E15, E20, E21, E24 in that order.
                case "EHC_E01":
                    description = "Submit HealthCare Services Invoice";
                    break;
                case "EHC_E02":
                    description = "Cancel HealthCare Services Invoice";
                    break;
                case "EHC_E04":
                    description = "Re-Assess HealthCare Services Invoice Request";
                    break;
                case "EHC_E10":
                    description = "Edit/Adjudication Results";
                    break;
                case "EHC_E12":
                    // This text begins with the key itself, so the description shown for "EHC^E12"
                    // repeats the structure name ahead of the words.
                    description = "EHC_E12 Request Additional Information";
                    break;
                case "EHC_E13":
                    description = "Additional Information Response";
                    break;
                case "EHC_E15":
                    description = "Payment/Remittance Advice";
                    break;
                case "EHC_E20":
                    description = "Submit Authorization Request";
                    break;
                case "EHC_E21":
                    description = "Cancel Authorization Request";
                    break;
                case "EHC_E24":
                    description = "Authorization Response";
                    break;
                case "ESR_U02":
                    description = "Automated equipment status request";
                    break;
                case "ESU_U01":
                    description = "Automated equipment status update";
                    break;
                case "INR_U06":
                    description = "Automated equipment inventory request";
                    break;
                case "INU_U05":
                    description = "Automated equipment inventory update";
                    break;
                case "LSR_U13":
                    description = "Automated equipment log/service request";
                    break;
                case "LSU_U12":
                    description = "Automated equipment log/service update";
                    break;
                // Document-management keys T01 to T11. Each even event from T02 to T10 adds "and
                // content" to the text of the odd event before it: "MDM^T01" gives "Original
                // document notification" and "MDM^T02" gives "Original document notification and
                // content".
                case "MDM_T05":
                    description = "Document addendum notification";
                    break;
                case "MDM_T11":
                    description = "Document cancel notification";
                    break;
                case "MDM_T07":
                    description = "Document edit notification";
                    break;
                case "MDM_T09":
                    description = "Document replacement notification";
                    break;
                case "MDM_T03":
                    description = "Document status change notification";
                    break;
                case "MDM_T01":
                    description = "Original document notification";
                    break;
                case "MDM_T06":
                    description = "Document addendum notification and content";
                    break;
                case "MDM_T08":
                    description = "Document edit notification and content";
                    break;
                case "MDM_T10":
                    description = "Document replacement notification and content";
                    break;
                case "MDM_T04":
                    description = "Document status change notification and content";
                    break;
                case "MDM_T02":
                    description = "Original document notification and content";
                    break;
                // MFK_M01 and MFN_M01 share trigger M01 but have different texts. The later
                // ACK_M01 case carries MFK_M01's text, so an acknowledgment of either one is
                // described the same way.
                case "MFK_M01":
                    description = "Master File - Not Otherwise Specified (for Backward Compatibility Only) - Response";
                    break;
                case "MFN_M01":
                    description = "Master file not otherwise specified (for backward compatibility only)";
                    break;
                case "MFN_M02":
                    description = "Master file - staff practitioner";
                    break;
                case "MFN_M03":
                    description = "Master file - test/observation (for backward compatibility only)";
                    break;
                case "MFN_M04":
                    description = "Master files charge description";
                    break;
                case "MFN_M05":
                    description = "Patient location master file";
                    break;
                case "MFN_M06":
                    description = "Clinical study with phases and schedules master file";
                    break;
                case "MFN_M07":
                    description = "Clinical study without phases but with schedules master file";
                    break;
                case "MFN_M08":
                    description = "Test/observation (numeric) master file";
                    break;
                case "MFN_M09":
                    description = "Test/observation (categorical) master file";
                    break;
                case "MFN_M10":
                    description = "Test /observation batteries master file";
                    break;
                case "MFN_M11":
                    description = "Test/calculated observations master file";
                    break;
                case "MFN_M12":
                    description = "Master file notification message";
                    break;
                case "MFN_M13":
                    description = "Master file notification - general";
                    break;
                case "MFN_M15":
                    description = "Inventory item master file notification";
                    break;
                case "MFN_M14":
                    description = "Master file notification - site defined";
                    break;
                // NMQ_N01 and NMR_N01 share event N01 but are separate keys. GetSuitableMSH92
                // matches the whole three-letter code, so "NMQ" and "NMR" each return just N01.
                case "NMD_N02":
                    description = "Application management data message (unsolicited)";
                    break;
                case "NMQ_N01":
                    description = "Application management query message";
                    break;
                case "NMR_N01":
                    description = "Application Management Query Message - Response";
                    break;
                // Order keys begin here. "OML^O33" returns "Laboratory order for multiple orders
                // related to a single specimen", and OML has three events, O21, O33 and O35, so
                // GetSuitableMSH92("OML") returns those three.
                case "OMB_O27":
                    description = "Blood product order";
                    break;
                case "OMD_O03":
                    description = "Diet order";
                    break;
                case "OMG_O19":
                    description = "General clinical order";
                    break;
                case "OMI_O23":
                    description = "Imaging order";
                    break;
                case "OML_O21":
                    description = "Laboratory order";
                    break;
                case "OML_O33":
                    description = "Laboratory order for multiple orders related to a single specimen";
                    break;
                case "OML_O35":
                    description = "Laboratory order for multiple orders related to a single container of a sp";
                    break;
                case "OMN_O07":
                    description = "Non-stock requisition order";
                    break;
                case "OMP_O09":
                    description = "Pharmacy/treatment order";
                    break;
                case "OMS_O05":
                    description = "Stock requisition order";
                    break;
                case "ORB_O28":
                    description = "Blood product order acknowledgment";
                    break;
                case "ORD_O04":
                    description = "Diet order acknowledgment";
                    break;
                case "ORF_R04":
                    description = "Response to query; transmission of requested observation";
                    break;
                case "ORG_O20":
                    description = "General clinical order response";
                    break;
                case "ORI_O24":
                    description = "Imaging order response message to any OMI";
                    break;
                case "ORL_O22":
                    description = "General laboratory order response message to any OML";
                    break;
                case "ORL_O34":
                    description = "Laboratory order response message to a multiple order related to single sp";
                    break;
                case "ORL_O36":
                    description = "Laboratory order response message to a single container of a specimen OML";
                    break;
                // Example: "ORM^O01" returns "Order message", and "ACK^O01" later returns the same
                // text.
                case "ORM_O01":
                    description = "Order message";
                    break;
                case "ORN_O08":
                    description = "Non-stock requisition acknowledgment";
                    break;
                case "ORP_O10":
                    description = "Pharmacy/treatment order acknowledgment";
                    break;
                case "ORR_O02":
                    description = "Order response (also RRE, RRD, RRG, RRA)";
                    break;
                case "ORS_O06":
                    description = "Stock requisition acknowledgment";
                    break;
                // Observation keys. "ORU^R01" returns "Unsolicited transmission of an observation
                // message". ORU_R40 appears here and in the GetSuitableMSH92 array, but no ACK_R40
                // case exists, so "ACK^R40" falls through and is returned as "ACK^R40".
                case "ORU_R01":
                    description = "Unsolicited transmission of an observation message";
                    break;
                case "ORU_R31":
                    description = "Unsolicited New Point-Of-Care Observation Message - Search For An Order";
                    break;
                case "ORU_R30":
                    description = "Unsolicited Point-Of-Care Observation Message Without Existing Order - Pla";
                    break;
                case "ORU_R32":
                    description = "Unsolicited Pre-Ordered Point-Of-Care Observation";
                    break;
                case "ORU_R40":
                    description = "Unsolicited Alert Observation Message";
                    break;
                case "OSQ_Q06":
                    description = "Query for order status";
                    break;
                case "OSR_Q06":
                    description = "Query For Order Status - Response";
                    break;
                case "OUL_R21":
                    description = "Unsolicited laboratory observation";
                    break;
                case "OUL_R22":
                    description = "Unsolicited Specimen Oriented Observation Message";
                    break;
                case "OUL_R23":
                    description = "Unsolicited Specimen Container Oriented Observation Message";
                    break;
                case "OUL_R24":
                    description = "Unsolicited Order Oriented Observation Message";
                    break;
                case "PEX_P07":
                    description = "Unsolicited initial individual product experience report";
                    break;
                case "PEX_P08":
                    description = "Unsolicited update individual product experience report";
                    break;
                // Some events are three characters mixing letters and digits (PC6, PC8, PC7).
                // GetSuitableMSH92 slices from index 4, so for "PGL" it returns them whole as PC6,
                // PC8, PC7.
                case "PGL_PC6":
                    description = "PC/ goal add";
                    break;
                case "PGL_PC8":
                    description = "PC/ goal delete";
                    break;
                case "PGL_PC7":
                    description = "PC/ goal update";
                    break;
                case "PMU_B01":
                    description = "Add personnel record";
                    break;
                case "PMU_B02":
                    description = "Update personnel record";
                    break;
                case "PMU_B03":
                    description = "Delete personnel re cord";
                    break;
                case "PMU_B04":
                    description = "Active practicing person";
                    break;
                case "PMU_B05":
                    description = "Deactivate practicing person";
                    break;
                case "PMU_B06":
                    description = "Terminate practicing person";
                    break;
                case "PMU_B07":
                    description = "Grant Certificate/Permission";
                    break;
                case "PMU_B08":
                    description = "Revoke Certificate/Permission";
                    break;
                // Events made only of letters, such as PCG, PCJ and PCH, are handled like any
                // other key: "PPG^PCG" becomes "PPG_PCG" and returns "PC/ pathway (goal-oriented)
                // add".
                case "PPG_PCG":
                    description = "PC/ pathway (goal-oriented) add";
                    break;
                case "PPG_PCJ":
                    description = "PC/ pathway (goal-oriented) delete";
                    break;
                case "PPG_PCH":
                    description = "PC/ pathway (goal-oriented) update";
                    break;
                case "PPP_PCB":
                    description = "PC/ pathway (problem-oriented) add";
                    break;
                case "PPP_PCD":
                    description = "PC/ pathway (problem-oriented) delete";
                    break;
                case "PPP_PCC":
                    description = "PC/ pathway (problem-oriented) update";
                    break;
                case "PPR_PC1":
                    description = "PC/ problem add";
                    break;
                case "PPR_PC3":
                    description = "PC/ problem delete";
                    break;
                case "PPR_PC2":
                    description = "PC/ problem update";
                    break;
                case "PPT_PCL":
                    description = "PC/ pathway (goal-oriented) query response";
                    break;
                case "PPV_PCA":
                    description = "PC/ goal response";
                    break;
                case "PRR_PC5":
                    description = "PC/ problem response";
                    break;
                case "PTR_PCF":
                    description = "PC/ pathway (problem-oriented) query response";
                    break;
                // QBP keys mix Z-numbered and Q-numbered events. "QBP^Z81" returns "Dispense
                // History", and GetSuitableMSH92("QBP") returns all 22 QBP events in array order,
                // starting with Z81.
                case "QBP_Z81":
                    description = "Dispense History";
                    break;
                case "QBP_Z87":
                    description = "Dispense Information ";
                    break;
                case "QBP_Z89":
                    description = "Lab Results History";
                    break;
                case "QBP_Z85":
                    description = "Pharmacy Information Comprehensive";
                    break;
                case "QBP_Q11":
                    description = "Query by parameter requesting an RSP segment pattern response";
                    break;
                case "QBP_Q31":
                    description = "QBP Query Dispense history";
                    break;
                case "QBP_Q13":
                    description = "Query by parameter requesting an RTB - tabular response";
                    break;
                // Different keys can share one text, as QBP_Z93 and QBP_Z95 both return "Tabular
                // Dispense History". The description therefore cannot be mapped back to a single
                // key.
                case "QBP_Z93":
                    description = "Tabular Dispense History";
                    break;
                case "QBP_Z95":
                    description = "Tabular Dispense History";
                    break;
                case "QBP_Z75":
                    description = "Tabular Patient List";
                    break;
                case "QBP_Z77":
                    description = "Tabular Patient List";
                    break;
                case "QBP_Z91":
                    description = "Who Am I";
                    break;
                case "QBP_Z99":
                    description = "Who Am I";
                    break;
                case "QBP_Z97":
                    description = "Dispense History";
                    break;
                case "QBP_Z79":
                    description = "Dispense Information";
                    break;
                case "QBP_Q15":
                    description = "Query by parameter requesting an RDY display response";
                    break;
                case "QBP_Q24":
                    description = "Allocate identifiers";
                    break;
                case "QBP_Q22":
                    description = "Find candidates";
                    break;
                case "QBP_Q23":
                    description = "Get corresponding identifiers";
                    break;
                case "QBP_Q21":
                    description = "Get person demographics";
                    break;
                case "QBP_Q25":
                    description = "Personnel Information by Segment Query";
                    break;
                case "QBP_Z73":
                    description = "Information about Phone Calls";
                    break;
                case "QCN_J01":
                    description = "Cancel query/acknowledge message";
                    break;
                case "QSX_J02":
                    description = "Cancel subscription/acknowledge message";
                    break;
                // QRY_A19 and ADR_A19 share event A19 but have different texts. ACK_A19 later
                // follows ADR_A19, so "ACK^A19" returns "Patient Query - Response", not "Patient
                // query".
                case "QRY_A19":
                    description = "Patient query";
                    break;
                case "QRY_PC9":
                    description = "PC/ goal query";
                    break;
                case "QRY_PCK":
                    description = "PC/ pathway (goal-oriented) query";
                    break;
                case "QRY_PCE":
                    description = "PC/ pathway (problem-oriented) query";
                    break;
                case "QRY_PC4":
                    description = "PC/ problem query";
                    break;
                case "QRY_Q27":
                    description = "Pharmacy/treatment administration information";
                    break;
                case "QRY_Q28":
                    description = "Pharmacy/treatment dispense information";
                    break;
                case "QRY_Q29":
                    description = "Pharmacy/treatment encoded order information";
                    break;
                case "QRY_Q30":
                    description = "Pharmacy/treatment dose information";
                    break;
                case "QRY_Q26":
                    description = "Pharmacy/treatment order response";
                    break;
                case "QRY_R02":
                    description = "Query for results of observation";
                    break;
                case "QRY_T12":
                    description = "Document query";
                    break;
                case "QSB_Z83":
                    description = "ORU Subscription";
                    break;
                case "QSB_Q16":
                    description = "Create subscription";
                    break;
                case "QVR_Q17":
                    description = "Query for previous events";
                    break;
                // Some keys repeat the code as the event, such as RAR_RAR. "RAR^RAR" maps here,
                // and GetSuitableMSH92("RAR") returns "RAR".
                case "RAR_RAR":
                    description = "Pharmacy/Treatment Administration Information";
                    break;
                case "RAS_O17":
                    description = "Pharmacy/treatment administration";
                    break;
                case "RCL_I06":
                    description = "Request/Receipt Of Clinical Data Listing - Response";
                    break;
                case "RDE_O11":
                    description = "Pharmacy/treatment encoded order";
                    break;
                case "RDE_O25":
                    description = "Pharmacy/treatment refill authorization request";
                    break;
                case "RDR_RDR":
                    description = "Pharmacy/Treatment Dispense Information - Response";
                    break;
                case "RDS_O13":
                    description = "Pharmacy/treatment dispense";
                    break;
                case "RDY_Z98":
                    description = "Dispense History (Response)";
                    break;
                case "RDY_K15":
                    description = "Display response in response to";
                    break;
                // REF_I16 to REF_I18, like RRI_I16 to RRI_I18 further down, have descriptions
                // here, but the GetSuitableMSH92 array stops at REF_I15 and RRI_I15.
                // GetSuitableMSH92("REF") therefore returns I12 to I15 only.
                case "REF_I12":
                    description = "Patient referral";
                    break;
                case "REF_I13":
                    description = "Modify patient referral";
                    break;
                case "REF_I14":
                    description = "Cancel patient referral";
                    break;
                case "REF_I15":
                    description = "Request patient referral status";
                    break;
                case "REF_I16":
                    description = "Collaborative care referral";
                    break;
                case "REF_I17":
                    description = "Modify collaborative care referral";
                    break;
                case "REF_I18":
                    description = "Cancel collaborative care referral";
                    break;
                case "RER_RER":
                    description = "Pharmacy/Treatment Encoded Order Information";
                    break;
                case "RGR_RGR":
                    description = "Pharmacy/Treatment Dose Information";
                    break;
                case "RGV_O15":
                    description = "Pharmacy/treatment give";
                    break;
                case "ROR_ROR":
                    description = "Pharmacy prescription order query response";
                    break;
                case "RPA_I08":
                    description = "Request For Treatment Authorization Information - Response";
                    break;
                case "RPI_I01":
                    description = "Request For Insurance Information - Response";
                    break;
                case "RPI_I04":
                    description = "Request For Patient Demographic Data - Response";
                    break;
                case "RPL_I02":
                    description = "Request/Receipt Of Patient Selection Display List - Response";
                    break;
                case "RPR_I03":
                    description = "Request/Receipt Of Patient Selection List - Response";
                    break;
                // Referral responses share events with the REF keys but carry "- Response" in
                // their text. For example, "RRI^I12" returns "Patient Referral - Response" while
                // "REF^I12" returns "Patient referral".
                case "RRI_I12":
                    description = "Patient Referral - Response";
                    break;
                case "RRI_I13":
                    description = "Modify patient referral - Response";
                    break;
                case "RRI_I14":
                    description = "Cancel patient referral - Response";
                    break;
                case "RRI_I15":
                    description = "Request patient referral status - Response";
                    break;
                case "RRI_I16":
                    description = "Collaborative care referral - Response";
                    break;
                case "RRI_I17":
                    description = "Modify collaborative care referral - Response";
                    break;
                case "RRI_I18":
                    description = "Cancel collaborative care referral - Response";
                    break;
                case "RQA_I11":
                    description = "Request for cancellation of an authorization";
                    break;
                case "RQA_I09":
                    description = "Request for modification to an authorization";
                    break;
                case "RQA_I10":
                    description = "Request for resubmission of an authorization";
                    break;
                case "RQA_I08":
                    description = "Request for treatment authorization information";
                    break;
                case "RQC_I05":
                    description = "Request for patient clinical information";
                    break;
                case "RQC_I06":
                    description = "Request/receipt of clinical data listing";
                    break;
                // PIN_I07 sits among the RQ keys but has its own code, so GetSuitableMSH92("PIN")
                // returns just I07. "ACK^I07" later returns the same text as this case.
                case "PIN_I07":
                    description = "Unsolicited insurance information";
                    break;
                case "RQI_I01":
                    description = "Request for insurance information";
                    break;
                case "RQI_I02":
                    description = "Request/receipt of patient selection display list";
                    break;
                case "RQI_I03":
                    description = "Request/receipt of patient selection list";
                    break;
                case "RQP_I04":
                    description = "Request for patient demographic data";
                    break;
                case "RRA_O18":
                    description = "Pharmacy/treatment administration acknowledgment";
                    break;
                case "RRD_O14":
                    description = "Pharmacy/treatment dispense acknowledgment";
                    break;
                case "RRE_O12":
                    description = "Pharmacy/treatment encoded order acknowledgment";
                    break;
                case "RRE_O26":
                    description = "Pharmacy/Treatment Refill Authorization Acknowledgement";
                    break;
                case "RRG_O16":
                    description = "Pharmacy/treatment give acknowledgment";
                    break;
                case "RDY_Z80":
                    description = "Dispense Information (Response)";
                    break;
                // Example: "RSP^K11" returns "Segment pattern response in response to". RSP also
                // has Z-numbered events, so GetSuitableMSH92("RSP") mixes K and Z events in array
                // order.
                case "RSP_K11":
                    description = "Segment pattern response in response to";
                    break;
                case "RSP_Z84":
                    description = "Who Am I (Response)";
                    break;
                case "RSP_K22":
                    description = "Find candidates response";
                    break;
                case "RSP_K21":
                    description = "Get person demographics response";
                    break;
                case "RSP_K24":
                    description = "Allocate identifiers response";
                    break;
                case "RSP_K23":
                    description = "Get corresponding identifiers response";
                    break;
                case "RSP_K25":
                    description = "Personnel Information by Segment Response";
                    break;
                case "RSP_K31":
                    description = "Dispense History Response";
                    break;
                case "RSP_Z82":
                    description = "Dispense History (Response)";
                    break;
                case "RSP_Z86":
                    description = "Pharmacy Information Comprehensive (Response)";
                    break;
                case "RSP_Z88":
                    description = "Dispense Information (Response)";
                    break;
                case "RSP_Z90":
                    description = "Lab Results History (Response)";
                    break;
                case "RTB_K13":
                    description = "Tabular response in response to";
                    break;
                case "RTB_Z94":
                    description = "Tabular Dispense History (Response)";
                    break;
                case "RTB_Z96":
                    description = "Tabular Dispense History (Response)";
                    break;
                case "RTB_Z76":
                    description = "Tabular Patient List (Response)";
                    break;
                case "RTB_Z78":
                    description = "Tabular Patient List (Response)";
                    break;
                case "RTB_Z92":
                    description = "Who Am I (Response)";
                    break;
                case "RTB_Z74":
                    description = "Information about Phone Calls (Response)";
                    break;
                // Scheduling notifications. "SIU^S12" returns "Notification of new appointment
                // booking". The SIU keys cover S12 to S24 and S26, and S25 belongs to the query
                // codes below.
                case "SIU_S18":
                    description = "Notification of addition of service/resource on appointment";
                    break;
                case "SIU_S15":
                    description = "Notification of appointment cancellation";
                    break;
                case "SIU_S17":
                    description = "Notification of appointment deletion";
                    break;
                case "SIU_S16":
                    description = "Notification of appointment discontinuation";
                    break;
                case "SIU_S14":
                    description = "Notification of appointment modification";
                    break;
                case "SIU_S13":
                    description = "Notification of appointment rescheduling";
                    break;
                case "SIU_S23":
                    description = "Notification of blocked schedule time slot(s)";
                    break;
                case "SIU_S20":
                    description = "Notification of cancellation of service/resource on appointment";
                    break;
                case "SIU_S22":
                    description = "Notification of deletion of service/resource on appointment";
                    break;
                case "SIU_S21":
                    description = "Notification of discontinuation of service/resource on appointment";
                    break;
                case "SIU_S19":
                    description = "Notification of modification of service/resource on appointment";
                    break;
                case "SIU_S12":
                    description = "Notification of new appointment booking";
                    break;
                case "SIU_S24":
                    description = "Notification of opened (unblocked) schedule time slot(s)";
                    break;
                case "SIU_S26":
                    description = "SIU/ACK Notification that patient did not show up for schedule appointment";
                    break;
                // SQR_S25 and SQM_S25 share trigger S25 but are separate keys with their own
                // strings. The later ACK_S25 case takes SQR_S25's string.
                case "SQR_S25":
                    description = "Schedule Query Message And Responsem";
                    break;
                case "SQM_S25":
                    description = "Schedule query message and response";
                    break;
                // Scheduling requests. "SRM^S01" returns "Request new appointment booking", while
                // SRR_S01 shares the S01 event and returns the "- Response" text instead.
                case "SRM_S07":
                    description = "Request addition of service/resource on appointment";
                    break;
                case "SRM_S04":
                    description = "Request appointment cancellation";
                    break;
                case "SRM_S06":
                    description = "Request appointment deletion";
                    break;
                case "SRM_S05":
                    description = "Request appointment discontinuation";
                    break;
                case "SRM_S03":
                    description = "Request appointment modification";
                    break;
                case "SRM_S02":
                    description = "Request appointment rescheduling";
                    break;
                case "SRM_S09":
                    description = "Request cancellation of service/resource on appointment";
                    break;
                case "SRM_S11":
                    description = "Request deletion of service/resource on appointment";
                    break;
                case "SRM_S10":
                    description = "Request discontinuation of service/resource on appointment";
                    break;
                case "SRM_S08":
                    description = "Request modification of service/resource on appointment";
                    break;
                case "SRM_S01":
                    description = "Request new appointment booking";
                    break;
                case "SRR_S01":
                    description = "Request New Appointment Booking - Response";
                    break;
                case "SSR_U04":
                    description = "specimen status request";
                    break;
                case "SSU_U03":
                    description = "Specimen status update";
                    break;
                case "SUR_P09":
                    description = "Summary product experience report";
                    break;
                case "TCR_U11":
                    description = "Automated equipment test code settings request";
                    break;
                case "TCU_U10":
                    description = "Automated equipment test code settings update";
                    break;
                // Vaccination keys V01 to V04. "VXU^V04" returns "Unsolicited vaccination record
                // update", and each of the four codes has a single event, so for example
                // GetSuitableMSH92("VXU") returns just V04.
                case "VXQ_V01":
                    description = "Query for vaccination record";
                    break;
                case "VXR_V03":
                    description = "Vaccination record response";
                    break;
                case "VXU_V04":
                    description = "Unsolicited vaccination record update";
                    break;
                case "VXX_V02":
                    description = "Response to vaccination query returning multiple PID matches";
                    break;
                // From here the keys are ACK_ followed by a trigger event, and they reuse the text
                // of an earlier case with that event. For example, ACK_A01 and ADT_A01 both return
                // "Admit/visit notification", so an acknowledgment is labelled with the event it
                // carries. None of the ACK_ keys is in the GetSuitableMSH92 array.
                case "ACK_A19":
                    description = "Patient Query - Response";
                    break;
                case "ACK_A13":
                    description = "Cancel discharge/end visit";
                    break;
                case "ACK_A04":
                    description = "Register a patient";
                    break;
                case "ACK_A08":
                    description = "Update patient information";
                    break;
                case "ACK_A01":
                    description = "Admit/visit notification";
                    break;
                case "ACK_A02":
                    description = "Transfer a patient";
                    break;
                case "ACK_A03":
                    description = "Discharge/end visit";
                    break;
                case "ACK_A28":
                    description = "Add person information";
                    break;
                case "ACK_A14":
                    description = "Pending admit";
                    break;
                case "ACK_A05":
                    description = "Pre-admit a patient";
                    break;
                case "ACK_A31":
                    description = "Update person information";
                    break;
                case "ACK_A07":
                    description = "Change an inpatient to an outpatient";
                    break;
                case "ACK_A06":
                    description = "Change an outpatient to an inpatient";
                    break;
                case "ACK_A11":
                    description = "Cancel admit/visit notification";
                    break;
                case "ACK_A10":
                    description = "Patient arriving - tracking";
                    break;
                case "ACK_A09":
                    description = "Patient departing - tracking";
                    break;
                case "ACK_A12":
                    description = "Cancel transfer";
                    break;
                case "ACK_A15":
                    description = "Pending transfer";
                    break;
                case "ACK_A16":
                    description = "Pending discharge";
                    break;
                case "ACK_A17":
                    description = "Swap patients";
                    break;
                case "ACK_A18":
                    description = "Merge patient information (for backward compatibility only)";
                    break;
                case "ACK_A20":
                    description = "Bed status update";
                    break;
                case "ACK_A32":
                    description = "Cancel patient arriving - tracking";
                    break;
                case "ACK_A33":
                    description = "Cancel patient departing - tracking";
                    break;
                case "ACK_A27":
                    description = "Cancel pending admit";
                    break;
                case "ACK_A25":
                    description = "Cancel pending discharge";
                    break;
                case "ACK_A26":
                    description = "Cancel pending transfer";
                    break;
                case "ACK_A23":
                    description = "Delete a patient record";
                    break;
                case "ACK_A29":
                    description = "Delete person information";
                    break;
                case "ACK_A21":
                    description = "Patient goes on a leave of absence";
                    break;
                case "ACK_A22":
                    description = "Patient returns from a leave of absence";
                    break;
                case "ACK_A24":
                    description = "Link patient information";
                    break;
                case "ACK_A35":
                    description = "Merge patient information - account number only (for backward compati";
                    break;
                case "ACK_A36":
                    description = "Merge patient information - patient ID and account number (for backwa";
                    break;
                case "ACK_A34":
                    description = "Merge patient information - patient ID only (for backward compatibili";
                    break;
                case "ACK_A30":
                    description = "Merge person information (for backward compatibility only)";
                    break;
                case "ACK_A48":
                    description = "Change alternate patient ID (for backward compatibility only)";
                    break;
                case "ACK_A49":
                    description = "Change patient account number";
                    break;
                case "ACK_A46":
                    description = "Change patient ID (for backward compatibility only)";
                    break;
                case "ACK_A47":
                    description = "Change patient identifier list";
                    break;
                case "ACK_A37":
                    description = "Unlink patient information";
                    break;
                case "ACK_A38":
                    description = "Cancel pre-admit";
                    break;
                case "ACK_A41":
                    description = "Merge account - patient account number";
                    break;
                case "ACK_A40":
                    description = "Merge patient - patient identifier list";
                    break;
                case "ACK_A39":
                    description = "Merge person - patient ID (for backward compatibility only)";
                    break;
                case "ACK_A42":
                    description = "Merge visit - visit number";
                    break;
                case "ACK_A44":
                    description = "Move account information - patient account number";
                    break;
                case "ACK_A43":
                    description = "Move patient information - patient identifier list";
                    break;
                case "ACK_A45":
                    description = "Move visit information - visit number";
                    break;
                case "ACK_A51":
                    description = "Change alternate visit ID";
                    break;
                case "ACK_A50":
                    description = "Change visit number";
                    break;
                case "ACK_A52":
                    description = "Cancel leave of absence for a patient";
                    break;
                case "ACK_A53":
                    description = "Cancel patient returns from a leave of absence";
                    break;
                case "ACK_A55":
                    description = "Cancel change attending doctor";
                    break;
                case "ACK_A54":
                    description = "Change attending doctor";
                    break;
                case "ACK_A60":
                    description = "Update allergy information";
                    break;
                case "ACK_A62":
                    description = "Cancel change consulting doctor";
                    break;
                case "ACK_A61":
                    description = "Change consulting doctor";
                    break;
                case "ACK_P01":
                    description = "Add patient accounts";
                    break;
                case "ACK_P02":
                    description = "Purge patient accounts";
                    break;
                case "ACK_P05":
                    description = "Update account";
                    break;
                case "ACK_P06":
                    description = "End account";
                    break;
                case "ACK_P10":
                    description = "Transmit Ambulatory Payment Classification(APC)";
                    break;
                case "ACK_P12":
                    description = "Update Diagnosis/Procedure";
                    break;
                case "ACK_O29":
                    description = "Blood product dispense status";
                    break;
                case "ACK_O30":
                    description = "Blood product dispense status acknowledgment";
                    break;
                case "ACK_O32":
                    description = "Blood product transfusion/disposition acknowledgment";
                    break;
                case "ACK_O31":
                    description = "Blood product transfusion/disposition";
                    break;
                case "ACK_C02":
                    description = "Cancel a patient registration on clinical trial (for clerical mistakes onl";
                    break;
                case "ACK_C06":
                    description = "Cancel patient entering a phase (clerical mistake)";
                    break;
                case "ACK_C07":
                    description = "Correct/update phase information";
                    break;
                case "ACK_C03":
                    description = "Correct/update registration information";
                    break;
                case "ACK_C05":
                    description = "Patient enters phase of clinical trial";
                    break;
                case "ACK_C04":
                    description = "Patient has gone off a clinical trial";
                    break;
                case "ACK_C08":
                    description = "Patient has gone off phase of clinical trial";
                    break;
                case "ACK_C01":
                    description = "Register a patient on a clinical trial";
                    break;
                case "ACK_C09":
                    description = "Automated time intervals for reporting, like monthly";
                    break;
                case "ACK_C11":
                    description = "Patient completes a phase of the clinical trial";
                    break;
                case "ACK_C10":
                    description = "Patient completes the clinical trial";
                    break;
                case "ACK_C12":
                    description = "Update/correction of patient order/result information";
                    break;
                case "ACK_P03":
                    description = "Post detail financial transaction";
                    break;
                case "ACK_T12":
                    description = "Document Query - Response";
                    break;
                case "ACK_P11":
                    description = "Post Detail Financial Transactions - New";
                    break;
                case "ACK_U07":
                    description = "Automated equipment command";
                    break;
                case "ACK_U09":
                    description = "Automated equipment notification";
                    break;
                case "ACK_U08":
                    description = "Automated equipment response";
                    break;
                // Of the EHC events, only E01 has an ACK_ key. "ACK^E02" matches nothing and is
                // returned unchanged.
                case "ACK_E01":
                    description = "Submit HealthCare Services Invoice";
                    break;
                case "ACK_U02":
                    description = "Automated equipment status request";
                    break;
                case "ACK_U01":
                    description = "Automated equipment status update";
                    break;
                case "ACK_U06":
                    description = "Automated equipment inventory request";
                    break;
                case "ACK_U05":
                    description = "Automated equipment inventory update";
                    break;
                case "ACK_U13":
                    description = "Automated equipment log/service request";
                    break;
                case "ACK_U12":
                    description = "Automated equipment log/service update";
                    break;
                case "ACK_T05":
                    description = "Document addendum notification";
                    break;
                case "ACK_T11":
                    description = "Document cancel notification";
                    break;
                case "ACK_T07":
                    description = "Document edit notification";
                    break;
                case "ACK_T09":
                    description = "Document replacement notification";
                    break;
                case "ACK_T03":
                    description = "Document status change notification";
                    break;
                case "ACK_T01":
                    description = "Original document notification";
                    break;
                case "ACK_T06":
                    description = "Document addendum notification and content";
                    break;
                case "ACK_T08":
                    description = "Document edit notification and content";
                    break;
                case "ACK_T10":
                    description = "Document replacement notification and content";
                    break;
                case "ACK_T04":
                    description = "Document status change notification and content";
                    break;
                case "ACK_T02":
                    description = "Original document notification and content";
                    break;
                case "ACK_M01":
                    description = "Master File - Not Otherwise Specified (for Backward Compatibility Only) - Response";
                    break;
                case "ACK_M02":
                    description = "Master file - staff practitioner";
                    break;
                case "ACK_M03":
                    description = "Master file - test/observation (for backward compatibility only)";
                    break;
                case "ACK_M04":
                    description = "Master files charge description";
                    break;
                case "ACK_M05":
                    description = "Patient location master file";
                    break;
                case "ACK_M06":
                    description = "Clinical study with phases and schedules master file";
                    break;
                case "ACK_M07":
                    description = "Clinical study without phases but with schedules master file";
                    break;
                case "ACK_M08":
                    description = "Test/observation (numeric) master file";
                    break;
                case "ACK_M09":
                    description = "Test/observation (categorical) master file";
                    break;
                case "ACK_M10":
                    description = "Test /observation batteries master file";
                    break;
                case "ACK_M11":
                    description = "Test/calculated observations master file";
                    break;
                case "ACK_M12":
                    description = "Master file notification message";
                    break;
                case "ACK_M13":
                    description = "Master file notification - general";
                    break;
                case "ACK_M15":
                    description = "Inventory item master file notification";
                    break;
                case "ACK_M14":
                    description = "Master file notification - site defined";
                    break;
                case "ACK_N02":
                    description = "Application management data message (unsolicited)";
                    break;
                case "ACK_N01":
                    description = "Application management query message";
                    break;
                case "ACK_O27":
                    description = "Blood product order";
                    break;
                case "ACK_O03":
                    description = "Diet order";
                    break;
                case "ACK_O19":
                    description = "General clinical order";
                    break;
                case "ACK_O23":
                    description = "Imaging order";
                    break;
                case "ACK_O21":
                    description = "Laboratory order";
                    break;
                case "ACK_O33":
                    description = "Laboratory order for multiple orders related to a single specimen";
                    break;
                case "ACK_O35":
                    description = "Laboratory order for multiple orders related to a single container of a sp";
                    break;
                case "ACK_O07":
                    description = "Non-stock requisition order";
                    break;
                case "ACK_O09":
                    description = "Pharmacy/treatment order";
                    break;
                case "ACK_O05":
                    description = "Stock requisition order";
                    break;
                case "ACK_O28":
                    description = "Blood product order acknowledgment";
                    break;
                case "ACK_O04":
                    description = "Diet order acknowledgment";
                    break;
                case "ACK_R04":
                    description = "Response to query; transmission of requested observation";
                    break;
                case "ACK_O20":
                    description = "General clinical order response";
                    break;
                case "ACK_O24":
                    description = "Imaging order response message to any OMI";
                    break;
                case "ACK_O22":
                    description = "General laboratory order response message to any OML";
                    break;
                case "ACK_O34":
                    description = "Laboratory order response message to a multiple order related to single sp";
                    break;
                case "ACK_O36":
                    description = "Laboratory order response message to a single container of a specimen OML";
                    break;
                case "ACK_O01":
                    description = "Order message";
                    break;
                case "ACK_O08":
                    description = "Non-stock requisition acknowledgment";
                    break;
                case "ACK_O10":
                    description = "Pharmacy/treatment order acknowledgment";
                    break;
                case "ACK_O02":
                    description = "Order response (also RRE, RRD, RRG, RRA)";
                    break;
                case "ACK_O06":
                    description = "Stock requisition acknowledgment";
                    break;
                case "ACK_R01":
                    description = "Unsolicited transmission of an observation message";
                    break;
                case "ACK_R31":
                    description = "Unsolicited New Point-Of-Care Observation Message - Search For An Order";
                    break;
                case "ACK_R30":
                    description = "Unsolicited Point-Of-Care Observation Message Without Existing Order - Pla";
                    break;
                case "ACK_R32":
                    description = "Unsolicited Pre-Ordered Point-Of-Care Observation";
                    break;
                // A switch cannot hold duplicate labels, so each ACK_ event appears once and maps
                // to one text. ACK_Q06 carries OSQ_Q06's text, and the acknowledgment for OSR_Q06
                // therefore reads the same way.
                case "ACK_Q06":
                    description = "Query for order status";
                    break;
                case "ACK_R21":
                    description = "Unsolicited laboratory observation";
                    break;
                case "ACK_R22":
                    description = "Unsolicited Specimen Oriented Observation Message";
                    break;
                case "ACK_R23":
                    description = "Unsolicited Specimen Container Oriented Observation Message";
                    break;
                case "ACK_R24":
                    description = "Unsolicited Order Oriented Observation Message";
                    break;
                case "ACK_P07":
                    description = "Unsolicited initial individual product experience report";
                    break;
                case "ACK_P08":
                    description = "Unsolicited update individual product experience report";
                    break;
                case "ACK_PC6":
                    description = "PC/ goal add";
                    break;
                case "ACK_PC8":
                    description = "PC/ goal delete";
                    break;
                case "ACK_PC7":
                    description = "PC/ goal update";
                    break;
                case "ACK_B01":
                    description = "Add personnel record";
                    break;
                case "ACK_B02":
                    description = "Update personnel record";
                    break;
                case "ACK_B03":
                    description = "Delete personnel re cord";
                    break;
                case "ACK_B04":
                    description = "Active practicing person";
                    break;
                case "ACK_B05":
                    description = "Deactivate practicing person";
                    break;
                case "ACK_B06":
                    description = "Terminate practicing person";
                    break;
                case "ACK_B07":
                    description = "Grant Certificate/Permission";
                    break;
                case "ACK_B08":
                    description = "Revoke Certificate/Permission";
                    break;
                case "ACK_PCG":
                    description = "PC/ pathway (goal-oriented) add";
                    break;
                case "ACK_PCJ":
                    description = "PC/ pathway (goal-oriented) delete";
                    break;
                case "ACK_PCH":
                    description = "PC/ pathway (goal-oriented) update";
                    break;
                case "ACK_PCB":
                    description = "PC/ pathway (problem-oriented) add";
                    break;
                case "ACK_PCD":
                    description = "PC/ pathway (problem-oriented) delete";
                    break;
                case "ACK_PCC":
                    description = "PC/ pathway (problem-oriented) update";
                    break;
                case "ACK_PC1":
                    description = "PC/ problem add";
                    break;
                case "ACK_PC3":
                    description = "PC/ problem delete";
                    break;
                case "ACK_PC2":
                    description = "PC/ problem update";
                    break;
                case "ACK_PCL":
                    description = "PC/ pathway (goal-oriented) query response";
                    break;
                case "ACK_PCA":
                    description = "PC/ goal response";
                    break;
                case "ACK_PC5":
                    description = "PC/ problem response";
                    break;
                case "ACK_PCF":
                    description = "PC/ pathway (problem-oriented) query response";
                    break;
                case "ACK_Z81":
                    description = "Dispense History";
                    break;
                case "ACK_Z87":
                    description = "Dispense Information ";
                    break;
                case "ACK_Z89":
                    description = "Lab Results History";
                    break;
                case "ACK_Z85":
                    description = "Pharmacy Information Comprehensive";
                    break;
                case "ACK_Q11":
                    description = "Query by parameter requesting an RSP segment pattern response";
                    break;
                case "ACK_Q31":
                    description = "QBP Query Dispense history";
                    break;
                case "ACK_Q13":
                    description = "Query by parameter requesting an RTB - tabular response";
                    break;
                case "ACK_Z93":
                    description = "Tabular Dispense History";
                    break;
                case "ACK_Z95":
                    description = "Tabular Dispense History";
                    break;
                case "ACK_Z75":
                    description = "Tabular Patient List";
                    break;
                case "ACK_Z77":
                    description = "Tabular Patient List";
                    break;
                case "ACK_Z91":
                    description = "Who Am I";
                    break;
                case "ACK_Z99":
                    description = "Who Am I";
                    break;
                case "ACK_Z97":
                    description = "Dispense History";
                    break;
                case "ACK_Z79":
                    description = "Dispense Information";
                    break;
                case "ACK_Q15":
                    description = "Query by parameter requesting an RDY display response";
                    break;
                case "ACK_Q24":
                    description = "Allocate identifiers";
                    break;
                case "ACK_Q22":
                    description = "Find candidates";
                    break;
                case "ACK_Q23":
                    description = "Get corresponding identifiers";
                    break;
                case "ACK_Q21":
                    description = "Get person demographics";
                    break;
                case "ACK_Q25":
                    description = "Personnel Information by Segment Query";
                    break;
                case "ACK_Z73":
                    description = "Information about Phone Calls";
                    break;
                case "ACK_J01":
                    description = "Cancel query/acknowledge message";
                    break;
                case "ACK_J02":
                    description = "Cancel subscription/acknowledge message";
                    break;
                case "ACK_PC9":
                    description = "PC/ goal query";
                    break;
                case "ACK_PCK":
                    description = "PC/ pathway (goal-oriented) query";
                    break;
                case "ACK_PCE":
                    description = "PC/ pathway (problem-oriented) query";
                    break;
                case "ACK_PC4":
                    description = "PC/ problem query";
                    break;
                case "ACK_Q27":
                    description = "Pharmacy/treatment administration information";
                    break;
                case "ACK_Q28":
                    description = "Pharmacy/treatment dispense information";
                    break;
                case "ACK_Q29":
                    description = "Pharmacy/treatment encoded order information";
                    break;
                case "ACK_Q30":
                    description = "Pharmacy/treatment dose information";
                    break;
                case "ACK_Q26":
                    description = "Pharmacy/treatment order response";
                    break;
                case "ACK_R02":
                    description = "Query for results of observation";
                    break;
                case "ACK_Z83":
                    description = "ORU Subscription";
                    break;
                case "ACK_Q16":
                    description = "Create subscription";
                    break;
                case "ACK_Q17":
                    description = "Query for previous events";
                    break;
                // ACK_ keys whose event repeats a code also exist, so "ACK^RAR" returns
                // "Pharmacy/Treatment Administration Information", the same as RAR_RAR.
                case "ACK_RAR":
                    description = "Pharmacy/Treatment Administration Information";
                    break;
                case "ACK_O17":
                    description = "Pharmacy/treatment administration";
                    break;
                case "ACK_I06":
                    description = "Request/Receipt Of Clinical Data Listing - Response";
                    break;
                case "ACK_O11":
                    description = "Pharmacy/treatment encoded order";
                    break;
                case "ACK_O25":
                    description = "Pharmacy/treatment refill authorization request";
                    break;
                case "ACK_RDR":
                    description = "Pharmacy/Treatment Dispense Information - Response";
                    break;
                case "ACK_O13":
                    description = "Pharmacy/treatment dispense";
                    break;
                case "ACK_Z98":
                    description = "Dispense History (Response)";
                    break;
                case "ACK_K15":
                    description = "Display response in response to";
                    break;
                // Of the referral events, only I12 has an ACK_ key. "ACK^I13" through "ACK^I18"
                // match nothing and are returned unchanged.
                case "ACK_I12":
                    description = "Patient referral";
                    break;
                case "ACK_RER":
                    description = "Pharmacy/Treatment Encoded Order Information";
                    break;
                case "ACK_RGR":
                    description = "Pharmacy/Treatment Dose Information";
                    break;
                case "ACK_O15":
                    description = "Pharmacy/treatment give";
                    break;
                case "ACK_ROR":
                    description = "Pharmacy prescription order query response";
                    break;
                case "ACK_I08":
                    description = "Request For Treatment Authorization Information - Response";
                    break;
                case "ACK_I01":
                    description = "Request For Insurance Information - Response";
                    break;
                case "ACK_I04":
                    description = "Request For Patient Demographic Data - Response";
                    break;
                case "ACK_I02":
                    description = "Request/Receipt Of Patient Selection Display List - Response";
                    break;
                case "ACK_I03":
                    description = "Request/Receipt Of Patient Selection List - Response";
                    break;
                case "ACK_I11":
                    description = "Request for cancellation of an authorization";
                    break;
                case "ACK_I09":
                    description = "Request for modification to an authorization";
                    break;
                case "ACK_I10":
                    description = "Request for resubmission of an authorization";
                    break;
                case "ACK_I05":
                    description = "Request for patient clinical information";
                    break;
                case "ACK_I07":
                    description = "Unsolicited insurance information";
                    break;
                case "ACK_O18":
                    description = "Pharmacy/treatment administration acknowledgment";
                    break;
                case "ACK_O14":
                    description = "Pharmacy/treatment dispense acknowledgment";
                    break;
                case "ACK_O12":
                    description = "Pharmacy/treatment encoded order acknowledgment";
                    break;
                case "ACK_O26":
                    description = "Pharmacy/Treatment Refill Authorization Acknowledgement";
                    break;
                case "ACK_O16":
                    description = "Pharmacy/treatment give acknowledgment";
                    break;
                case "ACK_Z80":
                    description = "Dispense Information (Response)";
                    break;
                case "ACK_K11":
                    description = "Segment pattern response in response to";
                    break;
                case "ACK_Z84":
                    description = "Who Am I (Response)";
                    break;
                case "ACK_K22":
                    description = "Find candidates response";
                    break;
                case "ACK_K21":
                    description = "Get person demographics response";
                    break;
                case "ACK_K24":
                    description = "Allocate identifiers response";
                    break;
                case "ACK_K23":
                    description = "Get corresponding identifiers response";
                    break;
                case "ACK_K25":
                    description = "Personnel Information by Segment Response";
                    break;
                case "ACK_K31":
                    description = "Dispense History Response";
                    break;
                case "ACK_Z82":
                    description = "Dispense History (Response)";
                    break;
                case "ACK_Z86":
                    description = "Pharmacy Information Comprehensive (Response)";
                    break;
                case "ACK_Z88":
                    description = "Dispense Information (Response)";
                    break;
                case "ACK_Z90":
                    description = "Lab Results History (Response)";
                    break;
                case "ACK_K13":
                    description = "Tabular response in response to";
                    break;
                case "ACK_Z94":
                    description = "Tabular Dispense History (Response)";
                    break;
                case "ACK_Z96":
                    description = "Tabular Dispense History (Response)";
                    break;
                case "ACK_Z76":
                    description = "Tabular Patient List (Response)";
                    break;
                case "ACK_Z78":
                    description = "Tabular Patient List (Response)";
                    break;
                case "ACK_Z92":
                    description = "Who Am I (Response)";
                    break;
                case "ACK_Z74":
                    description = "Information about Phone Calls (Response)";
                    break;
                case "ACK_S18":
                    description = "Notification of addition of service/resource on appointment";
                    break;
                case "ACK_S15":
                    description = "Notification of appointment cancellation";
                    break;
                case "ACK_S17":
                    description = "Notification of appointment deletion";
                    break;
                case "ACK_S16":
                    description = "Notification of appointment discontinuation";
                    break;
                case "ACK_S14":
                    description = "Notification of appointment modification";
                    break;
                case "ACK_S13":
                    description = "Notification of appointment rescheduling";
                    break;
                case "ACK_S23":
                    description = "Notification of blocked schedule time slot(s)";
                    break;
                case "ACK_S20":
                    description = "Notification of cancellation of service/resource on appointment";
                    break;
                case "ACK_S22":
                    description = "Notification of deletion of service/resource on appointment";
                    break;
                case "ACK_S21":
                    description = "Notification of discontinuation of service/resource on appointment";
                    break;
                case "ACK_S19":
                    description = "Notification of modification of service/resource on appointment";
                    break;
                case "ACK_S12":
                    description = "Notification of new appointment booking";
                    break;
                case "ACK_S24":
                    description = "Notification of opened (unblocked) schedule time slot(s)";
                    break;
                case "ACK_S26":
                    description = "SIU/ACK Notification that patient did not show up for schedule appointment";
                    break;
                case "ACK_S25":
                    description = "Schedule Query Message And Responsem";
                    break;
                case "ACK_S07":
                    description = "Request addition of service/resource on appointment";
                    break;
                case "ACK_S04":
                    description = "Request appointment cancellation";
                    break;
                case "ACK_S06":
                    description = "Request appointment deletion";
                    break;
                case "ACK_S05":
                    description = "Request appointment discontinuation";
                    break;
                case "ACK_S03":
                    description = "Request appointment modification";
                    break;
                case "ACK_S02":
                    description = "Request appointment rescheduling";
                    break;
                case "ACK_S09":
                    description = "Request cancellation of service/resource on appointment";
                    break;
                case "ACK_S11":
                    description = "Request deletion of service/resource on appointment";
                    break;
                case "ACK_S10":
                    description = "Request discontinuation of service/resource on appointment";
                    break;
                case "ACK_S08":
                    description = "Request modification of service/resource on appointment";
                    break;
                case "ACK_S01":
                    description = "Request new appointment booking";
                    break;
                case "ACK_U04":
                    description = "specimen status request";
                    break;
                case "ACK_U03":
                    description = "Specimen status update";
                    break;
                case "ACK_P09":
                    description = "Summary product experience report";
                    break;
                case "ACK_U11":
                    description = "Automated equipment test code settings request";
                    break;
                case "ACK_U10":
                    description = "Automated equipment test code settings update";
                    break;
                case "ACK_V01":
                    description = "Query for vaccination record";
                    break;
                case "ACK_V03":
                    description = "Vaccination record response";
                    break;
                case "ACK_V04":
                    description = "Unsolicited vaccination record update";
                    break;
                case "ACK_V02":
                    description = "Response to vaccination query returning multiple PID matches";
                    break;
                // RSV_ZV2 and QBP_ZV1 have descriptions but are absent from the GetSuitableMSH92
                // array. GetSuitableMSH92("QBP") never returns ZV1, and "RSV" returns an empty
                // list.
                case "RSV_ZV2":
                    description = "Query Patient Demographics And Visit Response";
                    break;
                case "QBP_ZV1": 
                    description = "Query Patient Demographics And Visit";
                    break;
            }
            // Reached with blank text only when no case matched, since every case assigns
            // non-blank text. The fallback then takes over.
            if (string.IsNullOrWhiteSpace(description))
            {
                // Uses the original argument, so the caret is kept: "XYZ^A01" is returned as
                // "XYZ^A01", not "XYZ_A01".
                description = name;
            }

            // For any non-null input the result is a non-null string: either the matched text or
            // the input itself.
            return description;
        }

        /// <summary>
        /// LINQ to XML matches element names together with their namespace, so the sequence and
        /// element names below must be qualified with the XML Schema namespace to find xs:sequence
        /// and xs:element. The field is static and shared by every instance.
        /// </summary>
        private static XNamespace ns = "http://www.w3.org/2001/XMLSchema";

        /// <summary>
        /// Returns the trigger events listed for a message code. The first three characters of
        /// msh91 are upper-cased and compared with the start of each name in msh92, and the part
        /// after the underscore is collected in array order. GetSuitableMSH92("oru") and
        /// GetSuitableMSH92("ORU^R01") both return R01, R31, R30, R32, R40. Arguments of two
        /// characters or fewer give an empty list, and a null argument throws
        /// NullReferenceException at the Length check.
        /// </summary>
        public static List<string> GetSuitableMSH92(string msh91)
        {
            // Built as a local array on each call, and its order sets the order of the returned
            // events. Entries are a three-letter code, an underscore at index 3 and the event from
            // index 4 on, which the prefix test and the slicing below rely on.
            string[] msh92 =
            {
                "ADR_A19", "ADT_A13", "ADT_A04", "ADT_A08", "ADT_A01", "ADT_A02", "ADT_A03", "ADT_A28", "ADT_A14",
                "ADT_A05", "ADT_A31", "ADT_A07", "ADT_A06", "ADT_A11", "ADT_A10", "ADT_A09", "ADT_A12", "ADT_A15",
                "ADT_A16", "ADT_A17", "ADT_A18", "ADT_A20", "ADT_A32", "ADT_A33", "ADT_A27", "ADT_A25", "ADT_A26",
                "ADT_A23", "ADT_A29", "ADT_A21", "ADT_A22", "ADT_A24", "ADT_A35", "ADT_A36", "ADT_A34", "ADT_A30",
                "ADT_A48", "ADT_A49", "ADT_A46", "ADT_A47", "ADT_A37", "ADT_A38", "ADT_A41", "ADT_A40", "ADT_A39",
                "ADT_A42", "ADT_A44", "ADT_A43", "ADT_A45", "ADT_A51", "ADT_A50", "ADT_A52", "ADT_A53", "ADT_A55",
                "ADT_A54", "ADT_A60", "ADT_A62", "ADT_A61", "BAR_P01", "BAR_P02", "BAR_P05", "BAR_P06", "BAR_P10",
                "BAR_P12", "BPS_O29", "BRP_O30", "BRT_O32", "BTS_O31", "CRM_C02", "CRM_C06", "CRM_C07", "CRM_C03",
                "CRM_C05", "CRM_C04", "CRM_C08", "CRM_C01", "CSU_C09", "CSU_C11", "CSU_C10", "CSU_C12", "DFT_P03",
                "DOC_T12", "DFT_P11", "EAC_U07", "EAN_U09", "EAR_U08", "EHC_E01", "EHC_E02", "EHC_E04", "EHC_E10",
                "EHC_E12", "EHC_E13", "EHC_E15", "EHC_E20", "EHC_E21", "EHC_E24", "ESR_U02", "ESU_U01", "INR_U06",
                "INU_U05", "LSR_U13", "LSU_U12", "MDM_T05", "MDM_T11", "MDM_T07", "MDM_T09", "MDM_T03", "MDM_T01",
                "MDM_T06", "MDM_T08", "MDM_T10", "MDM_T04", "MDM_T02", "MFK_M01", "MFN_M01", "MFN_M02", "MFN_M03",
                "MFN_M04", "MFN_M05", "MFN_M06", "MFN_M07", "MFN_M08", "MFN_M09", "MFN_M10", "MFN_M11", "MFN_M12",
                "MFN_M13", "MFN_M15", "MFN_M14", "NMD_N02", "NMQ_N01", "NMR_N01", "OMB_O27", "OMD_O03", "OMG_O19",
                "OMI_O23", "OML_O21", "OML_O33", "OML_O35", "OMN_O07", "OMP_O09", "OMS_O05", "ORB_O28", "ORD_O04",
                "ORF_R04", "ORG_O20", "ORI_O24", "ORL_O22", "ORL_O34", "ORL_O36", "ORM_O01", "ORN_O08", "ORP_O10",
                "ORR_O02", "ORS_O06", "ORU_R01", "ORU_R31", "ORU_R30", "ORU_R32", "ORU_R40", "OSQ_Q06", "OSR_Q06",
                "OUL_R21", "OUL_R22", "OUL_R23", "OUL_R24", "PEX_P07", "PEX_P08", "PGL_PC6", "PGL_PC8", "PGL_PC7",
                "PMU_B01", "PMU_B02", "PMU_B03", "PMU_B04", "PMU_B05", "PMU_B06", "PMU_B07", "PMU_B08", "PPG_PCG",
                "PPG_PCJ", "PPG_PCH", "PPP_PCB", "PPP_PCD", "PPP_PCC", "PPR_PC1", "PPR_PC3", "PPR_PC2", "PPT_PCL",
                "PPV_PCA", "PRR_PC5", "PTR_PCF", "QBP_Z81", "QBP_Z87", "QBP_Z89", "QBP_Z85", "QBP_Q11", "QBP_Q31",
                "QBP_Q13", "QBP_Z93", "QBP_Z95", "QBP_Z75", "QBP_Z77", "QBP_Z91", "QBP_Z99", "QBP_Z97", "QBP_Z79",
                "QBP_Q15", "QBP_Q24", "QBP_Q22", "QBP_Q23", "QBP_Q21", "QBP_Q25", "QBP_Z73", "QCN_J01", "QSX_J02",
                "QRY_A19", "QRY_PC9", "QRY_PCK", "QRY_PCE", "QRY_PC4", "QRY_Q27", "QRY_Q28", "QRY_Q29", "QRY_Q30",
                "QRY_Q26", "QRY_R02", "QRY_T12", "QSB_Z83", "QSB_Q16", "QVR_Q17", "RAR_RAR", "RAS_O17", "RCL_I06",
                "RDE_O11", "RDE_O25", "RDR_RDR", "RDS_O13", "RDY_Z98", "RDY_K15", "REF_I12", "REF_I13", "REF_I14",
                "REF_I15", "RER_RER", "RGR_RGR", "RGV_O15", "ROR_ROR", "RPA_I08", "RPI_I01", "RPI_I04", "RPL_I02",
                "RPR_I03", "RRI_I12", "RRI_I13", "RRI_I14", "RRI_I15", "RQA_I11", "RQA_I09", "RQA_I10", "RQA_I08",
                "RQC_I05", "RQC_I06", "PIN_I07", "RQI_I01", "RQI_I02", "RQI_I03", "RQP_I04", "RRA_O18", "RRD_O14",
                "RRE_O12", "RRE_O26", "RRG_O16", "RDY_Z80", "RSP_K11", "RSP_Z84", "RSP_K22", "RSP_K21", "RSP_K24",
                "RSP_K23", "RSP_K25", "RSP_K31", "RSP_Z82", "RSP_Z86", "RSP_Z88", "RSP_Z90", "RTB_K13", "RTB_Z94",
                "RTB_Z96", "RTB_Z76", "RTB_Z78", "RTB_Z92", "RTB_Z74", "SIU_S18", "SIU_S15", "SIU_S17", "SIU_S16",
                "SIU_S14", "SIU_S13", "SIU_S23", "SIU_S20", "SIU_S22", "SIU_S21", "SIU_S19", "SIU_S12", "SIU_S24",
                "SIU_S26", "SQR_S25", "SQM_S25", "SRM_S07", "SRM_S04", "SRM_S06", "SRM_S05", "SRM_S03", "SRM_S02",
                "SRM_S09", "SRM_S11", "SRM_S10", "SRM_S08", "SRM_S01", "SRR_S01", "SSR_U04", "SSU_U03", "SUR_P09",
                "TCR_U11", "TCU_U10", "VXQ_V01", "VXR_V03", "VXU_V04", "VXX_V02"
            };

            // Result list, created empty so that every path returns a list, never null.
            var mt = new List<string>();
            // Fewer than three characters cannot form a code. "AD" therefore returns an empty list
            // rather than matching both the ADR and ADT entries.
            if (msh91.Length > 2)
            {
                // Drops everything after the first three characters, so "ADT^A01", "adt" and
                // "ADTX" all become "ADT". ToUpper without arguments uses the current culture.
                msh91 = msh91[..3].ToUpper();
                foreach (var type in msh92)
                {
                    // An ordinal prefix test on three letters. Because entries put the underscore
                    // straight after the code, "ORR" matches only ORR_O02 and none of the ORU_ or
                    // ORS_ names.
                    if (type.StartsWith(msh91, StringComparison.Ordinal))
                    {
                        // Slices from index 4, past the code and the underscore. "ADT_A13" adds
                        // "A13" and "RAR_RAR" adds "RAR".
                        mt.Add(type[4..]);
                    }
                }
            }

            // A code with no entries, such as "ZZZ", leaves the list empty, and the caller still
            // gets an empty list rather than null.
            return mt;
        }

        /// <summary>
        /// Returns the field set at declaration. It is the name SequenceHostingElement searches for
        /// and the value ToString prints as datatypeName.
        /// </summary>
        public override string DataTypeName => dataTypeName;


        /// <summary>
        /// Flattens the message's content model into segments. It looks up the complex type Name +
        /// ".CONTENT" in the message schema root, takes its first xs:sequence and hands each
        /// xs:element child to GetItems, which adds segments depth-first in document order. Groups
        /// are expanded in place: a sequence MSH, EVN, ADT_A01.PROCEDURE(PR1, ROL) yields MSH, EVN,
        /// PR1, ROL. A missing content type or sequence gives an empty list.
        /// </summary>
        public List<XSegment> GetAllSegments()
        {
            // A non-empty cache is returned as is, so later calls do no schema work and return the
            // same list object. Callers that add to or remove from it change the cache.
            if (segments.Count > 0)
            {
                return segments;
            }


            // Name "ORU_R01" makes this look for a complex type called "ORU_R01.CONTENT" under
            // RootElement, not under the data-types root.
            var contentElement = Helper.GetComplexTypeByName(RootElement, Name + ".CONTENT");

            if (contentElement != null)
            {
                // Only the first xs:sequence child of the content type is read. Other child
                // elements of the complex type play no part in the result.
                var sequenceElement = contentElement.Elements(ns + "sequence").Select(ele => ele).FirstOrDefault();

                if (sequenceElement != null)
                {
                    // Elements is evaluated lazily but is bound to this sequence element object.
                    // GetItems reassigning sequenceElement through ref therefore does not change
                    // which children this loop visits.
                    var items = sequenceElement.Elements(ns + "element").Select(el => el);

                    foreach (var item in items)
                    {
                        // Because they are passed by ref, contentElement and sequenceElement may
                        // be replaced by a group lookup inside GetItems. This method does not read
                        // either of them again after the loop starts. The empty group name marks
                        // segments that sit directly in the message.
                        GetItems(ref contentElement, ref sequenceElement, item, "");
                    }
                }
            }

            // Returns the cache field itself, so the result is the same object a later call will
            // return once it holds segments.
            return segments;
        }

        /// <summary>
        /// Handles one xs:element from a content sequence. A ref with a dot names a group: its own
        /// NAME.CONTENT type is looked up, and each child is handled recursively with the group
        /// path extended. A ref without a dot names a segment: its minOccurs and maxOccurs are
        /// read, and the segment from XSegments.GetByName is appended to segments with those bounds
        /// and the path.
        /// </summary>
        private void GetItems(ref XElement contentElement, ref XElement sequenceElement, XElement item, string groupName)
        {
            // Every element handled here must carry a ref attribute. Attribute returns null when
            // it is absent, and reading Value on null throws NullReferenceException.
            var refName = item.Attribute("ref").Value;

            // A dot marks a group reference such as "ADT_A01.PROCEDURE". Plain segment names such
            // as "PID" have no dot and go to the segment branch.
            if (refName.IndexOf(".", StringComparison.Ordinal) > -1)
            {
                // Overwrites the caller's variable through ref. The caller's foreach already holds
                // its own enumerator over its original children, so it keeps walking those.
                contentElement = Helper.GetComplexTypeByName(RootElement, refName + ".CONTENT");

                // A group whose content type cannot be found is skipped: none of its segments
                // reach the list, and no error is raised.
                if (contentElement != null)
                {
                    // As at the top level, only the group's first xs:sequence is walked.
                    sequenceElement = contentElement.Elements(ns + "sequence").Select(ele => ele).FirstOrDefault();

                    if (sequenceElement != null)
                    {
                        // Extends the path with the part after the first dot, underscores turned
                        // into spaces, joined with " \ ". A top-level "ADT_A01.PROCEDURE" gives
                        // "PROCEDURE", and a nested "ADT_A01.INSURANCE_INFO" then gives "PROCEDURE
                        // \ INSURANCE INFO". Because groupName is a value parameter, the longer
                        // path reaches only this group's children. Siblings handled after the
                        // group keep the shorter path.
                        groupName = groupName + (string.IsNullOrEmpty(groupName) ? "" : " \\ ") +
                                    refName.Substring(refName.IndexOf(".", StringComparison.Ordinal) + 1)
                                        .Replace("_", " ");
                        // Read from the newly found sequence, and bound to that object in the same
                        // way as the top-level loop.
                        var items = sequenceElement.Elements(ns + "element").Select(el => el);

                        foreach (var element in items)
                        {
                            // Each child is handled with the extended path. Segments inside the
                            // group are added at this point, so they keep the position the group
                            // held in the parent sequence.
                            GetItems(ref contentElement, ref sequenceElement, element, groupName);
                        }
                    }
                }
            }
            else
            {
                // When minOccurs is absent, min stays 0.
                var min = 0;
                if (item.Attribute("minOccurs") != null)
                {
                    // The attribute is known to exist here, so its Value is parsed. "2" sets min
                    // to 2, and a non-numeric value makes int.Parse throw FormatException.
                    min = int.Parse(item.Attribute("minOccurs")?.Value ?? string.Empty);
                }

                // When maxOccurs is absent, max stays 1.
                var max = 1;
                var maxAttribute = item.Attribute("maxOccurs");
                if (maxAttribute != null)
                {
                    // "unbounded" is compared exactly and case-sensitively and is stored as
                    // int.MaxValue (2147483647). Repeating segments therefore report that number
                    // as their upper bound.
                    if (maxAttribute.Value == "unbounded")
                    {
                        max = int.MaxValue;
                    }
                    else
                    {
                        // Any other value must be an integer: "3" gives max 3, and text such as
                        // "Unbounded" throws FormatException here.
                        max = int.Parse(maxAttribute.Value);
                    }
                }

                // Resolves the segment by its plain name, such as "PID". When GetByName returns
                // null, nothing is added, and that segment does not appear in the list.
                var segment = XSegments.GetByName(xsdManager, refName);
                if (segment != null)
                {
                    // The bounds come from this element reference and are written onto the object
                    // GetByName returned. A group's own minOccurs and maxOccurs are never read, so
                    // a segment inside an optional group still shows its own min.
                    segment.Min = min;
                    segment.Max = max;
                    // groupName was built only from text after dots, so when it holds no dot,
                    // IndexOf returns -1 and Substring(0) keeps the whole path. The underscore
                    // replacement then finds none, since they were already turned into spaces. A
                    // segment that sits directly in the message passes "" to Helpers.TitleCase.
                    segment.GroupName =
                        Helpers.TitleCase(groupName.Substring(groupName.IndexOf(".", StringComparison.Ordinal) + 1)
                            .Replace("_", " "));
                    // Appended in the order segments are met, depth-first, which is the order
                    // GetAllSegments returns.
                    segments.Add(segment);
                }
            }
        }

        /// <summary>
        /// Reading Description here triggers its lookup on first use. With Name "ADT_A01", Min 1
        /// and Max 1 the result is "name = ADT_A01, description = Admit/visit notification,
        /// datatypeName = not defined, min = 1, max = 1".
        /// </summary>
        public override string ToString()
        {
            const string format = "name = {0}, description = {1}, datatypeName = {2}, min = {3}, max = {4}";

            return string.Format(format, Name, Description, DataTypeName, Min, Max);
        }
    }
}
