/*
 * Turns a parsed HL7 message into a readable narrative written as inline Run and Hyperlink markup.
 * BuildStory first lists the validation results that invalidate the message, then walks the
 * segments and hands each recognised segment type to its own Get method. Those methods read
 * numbered fields and components, map coded values through DescriptionManager, and format dates
 * through Helpers. Field values are wrapped in hyperlinks whose command parameter is their field
 * path, such as PID-5.2. The static helpers at the end return an empty string for blank input, so
 * a missing field silently drops its value along with the words around it.
 */
using DravaZo.HL7Descriptions;
using DravaZo.MessageHighlighters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;

namespace DravaZo
{
    //Stories about a given HL7 message
    public class StoryBuilder
    {
        /// <summary>
        /// Both values are stored as given; a null ValidationResults is treated by BuildStory as
        /// having nothing to report.
        /// </summary>
        public StoryBuilder(DescriptionManager descriptionManager, List<ValidationResult> validationResults)
        {
            DescriptionManager = descriptionManager;
            ValidationResults = validationResults;
        }

        public List<ValidationResult> ValidationResults { get; set; }

        /// <summary>
        /// Used by the segment methods to turn a coded field into its description text, so it must
        /// be set before BuildStory reaches a recognised segment.
        /// </summary>
        public DescriptionManager DescriptionManager { get; set; }

        /// <summary>
        /// Returns the story for the given segments: validation errors first, then one block per
        /// recognised segment in message order. When almost no text was produced but an MSH segment
        /// was seen, a fixed sentence saying no interpretations exist is returned instead. With no
        /// MSH and no text, the near-empty text is returned as it is.
        /// </summary>
        public string BuildStory(List<Segment> segments)
        {
            // Set only by an MSH segment; it decides whether an empty result becomes the fallback
            // sentence.
            bool storyFound = false;
            var sb = new StringBuilder();

            if (ValidationResults != null)
            {
                foreach (var validationResult in ValidationResults)
                {
                    // Only results flagged true whose highlighter marks the message as invalid are
                    // reported here; all other results are ignored.
                    if (validationResult.Result && validationResult.MessageHighlighter.InvalidatesMessage)
                    {
                        sb.AppendLine(CreateValidationErrorText(validationResult));
                    }
                }

                // A blank line separates the error list from the segment blocks, and it is added
                // only when at least one error line was written.
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }
            }            

            // Counts segments visited. Because the check runs after the segment is handled, the
            // 101st segment is still written before the loop stops, so at most 101 segments are
            // considered.
            int loopStopper = 0;
            foreach (Segment segment in segments)
            {
                loopStopper++;

                // Codes shorter than three characters are skipped. Only the first three characters
                // select the handler, while the full code still appears in headings and field
                // paths.
                if (segment.LocationCode.Length > 2)
                {
                    // Segment types not listed produce nothing. Each handled type is appended with
                    // AppendLine, so even an empty block adds a line terminator.
                    switch (segment.LocationCode.Substring(0, 3))
                    {
                        case "PID":
                            sb.AppendLine(GetPid(segment));
                            break;

                        case "PV1":
                            sb.AppendLine(GetPv1(segment));
                            break;

                        case "SCH":
                            sb.AppendLine(GetSch(segment));
                            break;

                        case "ORC":
                            sb.AppendLine(GetOrc(segment));
                            break;
                        case "OBR":
                            sb.AppendLine(GetObr(segment));
                            break;
                        case "AIS":
                            sb.AppendLine(GetAis(segment));
                            break;
                        case "AIL":
                            sb.AppendLine(GetAil(segment));
                            break;
                        case "AIP":
                            sb.AppendLine(GetAip(segment));
                            break;
                        case "AIG":
                            sb.AppendLine(GetAig(segment));
                            break;
                        case "ROL":
                            sb.AppendLine(GetRol(segment));
                            break;
                        case "IN1":
                            sb.AppendLine(GetIn1(segment));
                            break;
                        case "TXA":
                            sb.AppendLine(GetTxa(segment));
                            break;
                        case "RF1":
                            sb.AppendLine(GetRF1(segment));
                            break;
                        case "PRD":
                            sb.AppendLine(GetPrd(segment));
                            break;
                        case "MSA":
                            sb.AppendLine(GetMsa(segment));
                            break;
                        // MSH adds no text; it only records that a message header was present.
                        case "MSH":
                            storyFound = true;
                            break;
                    }
                }

                if (loopStopper > 100)
                {
                    break;
                }
            }

            var story = sb.ToString();

            // Text longer than one character loses its last two characters, which is the
            // terminator left by the final AppendLine when the newline is two characters long.
            if (story.Length > 1)
            {
                story = story.Substring(0, story.Length - 2);
            }
            else if (storyFound)
            {
                story = Body("No interpretations are available for any segment in this message.");
            }
            return story;
        }

        /// <summary>
        /// Builds one red error line: field name, the path in parentheses, the filter's result text
        /// and, if present, the user text after a full stop and two spaces. For example, field
        /// "Sex" at path "PID-8" reads "Sex (PID-8) &lt;result text&gt;.  &lt;user text&gt;". The
        /// whole line is escaped once inside ValidationErrorBody and wrapped in a link whose
        /// parameter is the result's path.
        /// </summary>
        private string CreateValidationErrorText(ValidationResult validationResult)
        {
            return HyperLink(ValidationErrorBody(Space(validationResult.FieldName) + "(" + validationResult.Path + ") " + validationResult.MessageHighlighter.MessageFilter.GetResultText() + 
                HasText(".  ", validationResult.MessageHighlighter.UserText)), validationResult.Path.ToString());
        }

        //PV1 - Visit
        private string GetPv1(Segment segment)
        {
            // Builds the visit block. The header links to field 19, and the sentence reads "A/An
            // <field 2> visit occurred <date> (<relative time>) for <field 10> at <field 39>".
            // Each phrase is dropped when its field is blank, and one line follows for each named
            // person.
            string path = segment.LocationCode + "-";
            var locationCodeText = HyperLink(Header("Visit (" + segment.LocationCode + "):"), path + "19");
            // Fields 7, 8, 9 and 17 are read as people by GetDoctor. Each result is empty when all
            // of that field's components are blank, which removes its whole line.
            var attendingDoctor = GetDoctor(segment, 7);
            var referringDoctor = GetDoctor(segment, 8);
            var consultingDoctor = GetDoctor(segment, 9);
            var admittingDoctor = GetDoctor(segment, 17);
            var assignedPatientLocation = HyperLinkInBody(segment.GetPartNiceText(39), path + "39");
            var patientClass = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(10)).ToLower(), path + "10");
            // Field 44 is used twice. The formatted date is the condition of the "occurred"
            // phrase, and the relative text from GetTimeAgo follows it in parentheses.
            var startOfStay = HyperLinkInBody(Helpers.GetTimeAgo(segment.GetPartNiceText(44)), path + "44");
            var startOfStay2 = HyperLinkInBody(Helpers.ParseISO8601StringToString(segment.GetPartNiceText(44), ""), path + "44");
            var patientClinicalType = segment.GetPartNiceText(2);
            var patientClinicalType2 = patientClinicalType.ToUpper();
            // A field 2 value of N or U, in any case, clears the type, so An and HasText drop the
            // leading "a/an <type> visit" phrase. Any other value is looked up as a coded
            // description.
            if (patientClinicalType2 == "N" || patientClinicalType2 == "U")
            {
                patientClinicalType = "";
            }
            else
            {
                patientClinicalType = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(2)).ToLower(), path + "2");
            }

            return locationCodeText + Body(CapitalFirstLetter(HasText("", An(patientClinicalType), " visit ") +
                HasText("occurred ", startOfStay2, " " + Id(startOfStay)) +
                HasText("for ", patientClass) +
                HasText("at ", assignedPatientLocation)) +
                NewLine(HasText("Attending Doctor: ", attendingDoctor, "")) +
                NewLine(HasText("Referring Doctor: ", referringDoctor, "")) +
                NewLine(HasText("Consulting Doctor: ", consultingDoctor, "")) +
                NewLine(HasText("Admitting Doctor: ", admittingDoctor, ""))) +
                Paragraph();
        }

        /// <summary>
        /// Trims trailing whitespace, then removes one trailing comma if there is one: "red, blue,
        /// " becomes "red, blue". Only a single comma is removed.
        /// </summary>
        private string DeleteLastComma(string text)
        {
            text = text.TrimEnd();
            if (text.EndsWith(",", StringComparison.Ordinal))
            {
                return text.Substring(0, text.Length - 1);
            }
            return text;
        }

        /// <summary>
        /// Formats a person field as "Forename Surname (id) " from components 3, 2 and 1, each
        /// linked to its own path, such as PV1-7.3. Capital recases the names, so "SMITH" shows as
        /// "Smith". Returns an empty string when all three components are blank.
        /// </summary>
        private string GetDoctor(Segment segment, int field)
        {
            string path = segment.LocationCode + "-" + field.ToString() + ".";
            var id = HyperLinkInBody(segment.GetPartNiceText(field, 1), path + "1");
            var forename = HyperLinkInBody(Capital(segment.GetPartNiceText(field, 3)), path + "3");
            var surname = HyperLinkInBody(Capital(segment.GetPartNiceText(field, 2)), path + "2");

            return Space(forename) + Space(surname) + Id(id);
        }

        /// <summary>
        /// Formats a location field from components 1, 2, 3, 4, 7 and 8. Component 1 is put in
        /// parentheses before linking, while room, bed and building get a leading word. Each part
        /// is dropped when blank, giving for example "(W3) room 12 bed B Main building East 2 ".
        /// </summary>
        private string GetLocation(Segment segment, int field)
        {
            string path = segment.LocationCode + "-" + field.ToString() + ".";
            var pointOfCare = HyperLinkInBody(Id(segment.GetPartNiceText(field, 1)), path + "1");
            var room = HyperLinkInBody(Capital(segment.GetPartNiceText(field, 2)), path + "2");
            var bed = HyperLinkInBody(Capital(segment.GetPartNiceText(field, 3)), path + "3");
            var facility = HyperLinkInBody(Capital(segment.GetPartNiceText(field, 4)), path + "4");
            var building = HyperLinkInBody(Capital(segment.GetPartNiceText(field, 7)), path + "7");
            var floor = HyperLinkInBody(Capital(segment.GetPartNiceText(field, 8)), path + "8");

            return Space(pointOfCare) + HasText("room ", room, " ") + HasText("bed ", bed, " ") + Space(facility) + HasText("building ", building, " ") + Space(floor);
        }

        //PID - Patient
        private string GetPid(Segment segment)
        {
            // Builds the patient block. The header links to the literal path PID-3 rather than one
            // built from the location code.
            string path = segment.LocationCode + "-";
            var identifier = HyperLinkInBody(segment.GetPartNiceText(3), path + "3");
            var forename = HyperLinkInBody(Capital(segment.GetPartNiceText(5, 2)), path + "5.2");
            var surname = HyperLinkInBody(Capital(segment.GetPartNiceText(5, 1)), path + "5.1");
            // The age is derived from field 7 by Helpers.GetAge.
            var age = HyperLinkInBody(Helpers.GetAge(segment.GetPartNiceText(7)), path + "7");
            var sex = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(8)).ToLower(), path + "8");
            var race = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(10)).ToLower(), path + "10");
            // Field 16 is shown as its coded description, placed before race and sex in the
            // sentence.
            var nationalIdentifier = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(16)).ToLower(), path + "16");
            var city = HyperLinkInBody(Capital(segment.GetPartNiceText(11, 3)), path + "11.3");

            // The name and identifier become "Forename Surname (id) ", or "unknown " when all
            // three are blank. The "is a ... year old" clause is nested inside the age check, so
            // when field 7 yields no age the field 16, race, sex and city parts are dropped too.
            // With everything present the text reads "<forename> <surname> (<id>) is a <age> year
            // old <16> <10> <8> living in <city>".
            return HyperLink(Header("Patient (" + segment.LocationCode +"):"), "PID-3") +
                Body(CapitalFirstLetter(Sustitute("unknown ", Space(forename) + Space(surname) + Id(identifier)) +
                HasText("is a ", HasText("", age, " year old " + Space(nationalIdentifier) + Space(race) + Space(sex) + 
                HasText("living in ", Space(city)))))) + Paragraph();
        }

        //SCH - Scheduling
        private string GetSch(Segment segment)
        {
            // Builds the appointment block from the scheduling reason (field 25), the start time
            // (field 11 component 4), the duration and its units (fields 9 and 10) and a
            // description of field 7. The header links to field 2.
            string path = segment.LocationCode + "-";
            var locationCodeText = HyperLink(Header("Appointment (" + segment.LocationCode + "):"), path + "2");

            var schedulingReason = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(25)).ToLower(), path + "25");

            var startTime = HyperLinkInBody(Helpers.ParseISO8601StringToString(segment.GetPartNiceText(11, 4), ""), path + "11.4");
            var duration = HyperLinkInBody(segment.GetPartNiceText(9), path + "9");
            var units = HyperLinkInBody(segment.GetPartNiceText(10), path + "10");

            // When field 7 has no coded description, its component 2 text is used instead.
            // Comparing with an empty string works because HyperLinkInBody returns empty for blank
            // input.
            var durationInWords = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(7)).ToLower(), path + "7");
            if (durationInWords == "")
            {
                durationInWords = HyperLinkInBody(segment.GetPartNiceText(7, 2), path + "7.2");
            }

            // The units are appended straight after the duration. The whole "lasting" phrase
            // disappears when the duration is blank, even if units are present.
            return locationCodeText +
                   Body(CapitalFirstLetter(HasText("", Space(schedulingReason)) +
                   HasText("starting ", Space(startTime)) +                                   
                   Space(HasText("lasting ", duration, units)) +
                   HasText("for ", Space(durationInWords)))) + Paragraph();
        }

        //ORC - Common Order
        private string GetOrc(Segment segment)
        {
            // Builds the common order block from fields 1, 2, 3, 5, 6, 9, 10, 11, 12 and 21; the
            // header links to field 2.
            string path = segment.LocationCode + "-";
            var locationCodeText = HyperLink(Header("Common Order (" + segment.LocationCode + "):"), path + "2");
            var order_Control = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(1)).ToLower(), path + "1");
            var order_Control_Status = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(5)).ToLower(), path + "5");
            var responseFlag = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(6)).ToLower(), path + "6");
            // The Placer and Filler labels are built before linking, so the label and parentheses
            // sit inside the link text. Each collapses to nothing when its field is blank.
            var placerOrderNumber = HyperLinkInBody(HasText("(Placer ID ", segment.GetPartNiceText(2), ")"), path + "2");
            var fillerOrderNumber = HyperLinkInBody(HasText("(Filler ID ", segment.GetPartNiceText(3), ")"), path + "3");

            // Field 9 is shown only as relative time from Helpers.GetTimeAgo.
            var time = HyperLinkInBody(Helpers.GetTimeAgo(segment.GetPartNiceText(9)), path + "9");

            var enteredBy = GetDoctor(segment, 10);
            var verifiedBy = GetDoctor(segment, 11);
            var orderingProvider = GetDoctor(segment, 12);

            var effectiveDateTime = HyperLinkInBody(segment.GetPartNiceText(21), path + "21");

            // The word "initiated" is attached to the field 21 phrase, so it appears only when
            // that field has text. The order control description then gets "a" or "an" from An.
            return locationCodeText +
                   Body(CapitalFirstLetter(HasText("", Space(effectiveDateTime), "initiated ") +
                         An(Space(order_Control)) + 
                         Space(placerOrderNumber) +
                         Space(fillerOrderNumber) + 
                         Space(HasText("with the status ", order_Control_Status)) +
                         Space(HasText("requests response of ", responseFlag)) +  
                         Space(time)) + 
                NewLine(HasText("Entered by: ", enteredBy, "")) +
                NewLine(HasText("Verified by: ", verifiedBy, "")) +
                NewLine(HasText("Ordering Provider: ", orderingProvider, ""))) +
                Paragraph();

        }


        //OBR - Observation
        private string GetObr(Segment segment)
        {
            // Builds the observation request block: the field 4 component 1 code in parentheses,
            // its component 2 description, the placer and filler IDs, and relative times for
            // fields 6, 7 and 14.
            string path = segment.LocationCode + "-";
            var locationCodeText = HyperLink(Header("Observation Request Segment (" + segment.LocationCode + "):"), path + "4");
            var placerOrderNumber = HyperLinkInBody(HasText("(Placer ID ", segment.GetPartNiceText(2), ")"), path + "2");
            var fillerOrderNumber = HyperLinkInBody(HasText("(Filler ID ", segment.GetPartNiceText(3), ")"), path + "3");
            var observationCode = HyperLinkInBody(Id(segment.GetPartNiceText(4, 1)), path + "4.1");
            var observationDescription = HyperLinkInBody(segment.GetPartNiceText(4, 2), path + "4.2");

            var requested = HyperLinkInBody(Helpers.GetTimeAgo(segment.GetPartNiceText(6)), path + "6");
            var observed = HyperLinkInBody(Helpers.GetTimeAgo(segment.GetPartNiceText(7)), path + "7");
            var specimenReceived = HyperLinkInBody(Helpers.GetTimeAgo(segment.GetPartNiceText(14)), path + "14");

            // Field 10 is read as a person and shown on its own line.
            var collectedBy = GetDoctor(segment, 10);

            var effectiveDateTime = HyperLinkInBody(segment.GetPartNiceText(16), path + "16");

            // As in GetOrc, "ordered" is attached to the field 16 text and vanishes with it.
            return locationCodeText +
                   Body(CapitalFirstLetter(HasText("", Space(effectiveDateTime), "ordered ") +
                          Space(observationCode) + 
                          Space(observationDescription) +
                          Space(placerOrderNumber) +
                          Space(fillerOrderNumber) +                          
                          HasText("requested ", Space(requested)) +
                          HasText("observed ", Space(observed)) +  
                          HasText("specimen received ", Space(specimenReceived))) +
                NewLine(HasText("Collected by: ", collectedBy, ""))) +
                Paragraph();

        }

        //AIS - Appointment Information - Service
        private string GetAis(Segment segment)
        {
            // Builds the service block. Field 4 gives the start time, fields 5 and 6 the offset
            // and its units, fields 7 and 8 the duration, field 10 the status, field 2 the coded
            // action and field 9 the coded outcome.
            string path = segment.LocationCode + "-";
            var locationCodeText = HyperLink(Header("Appointment Information - Service Segment (" + segment.LocationCode + "):"), path + "3");

            var observationCode = HyperLinkInBody(Id(segment.GetPartNiceText(3, 1)), path + "3.1");
            var observationDescription = HyperLinkInBody(segment.GetPartNiceText(3, 2), path + "3.2");
            var status = HyperLinkInBody(segment.GetPartNiceText(10), path + "10");
            // HasText already returns empty when the description is blank, so no bare "actioned
            // as" prefix reaches the link.
            var action = HyperLinkInBody(HasText("actioned as ", DescriptionManager.GetDataTableDescription(segment.GetPart(2)).ToLower()), path + "2");
            var outcome = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(9)).ToLower(), path + "9");
            var startTime = HyperLinkInBody(Helpers.ParseISO8601StringToString(segment.GetPartNiceText(4), ""), path + "4");
            var duration = HyperLinkInBody(segment.GetPartNiceText(7), path + "7");
            var units = HyperLinkInBody(segment.GetPartNiceText(8), path + "8");
            var offset = HyperLinkInBody(segment.GetPartNiceText(5), path + "5");
            var offsetUnits = HyperLinkInBody(segment.GetPartNiceText(6), path + "6");

            // Each phrase is independent. With status, action and start present the text reads "In
            // <status> status, actioned as <action> starting at <time> ".
            return locationCodeText +
               Body(CapitalFirstLetter(HasText("", Space(observationCode)) +
                      HasText("", Space(observationDescription)) +
                      HasText("in ", Space(status), "status, ") +
                      HasText("", Space(action), "") +
                      HasText("starting at ", Space(startTime)) +
                      Space(HasText("lasting ", duration, units)) +
                      HasText("offset by ", Space(offset), offsetUnits) +  
                      HasText(", ", outcome, ""))) +
                Paragraph();

        }

        //AIL - Appointment Information - Loction Resource
        private string GetAil(Segment segment)
        {
            // Builds the location resource block. It uses the same phrases as GetAis but reads
            // fields 6 to 12, and adds the field 3 location on its own line.
            string path = segment.LocationCode + "-";
            var locationCodeText = HyperLink(Header("Appointment Information - Location Resource Segment (" + segment.LocationCode + "):"), path + "3");

            var location = GetLocation(segment, 3);

            var status = HyperLinkInBody(segment.GetPartNiceText(12), path + "12");
            var action = HyperLinkInBody(HasText("actioned as ", DescriptionManager.GetDataTableDescription(segment.GetPart(2)).ToLower()), path + "2");
            var outcome = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(11)).ToLower(), path + "11");
            var startTime = HyperLinkInBody(Helpers.ParseISO8601StringToString(segment.GetPartNiceText(6), ""), path + "6");
            var duration = HyperLinkInBody(segment.GetPartNiceText(9), path + "9");
            var units = HyperLinkInBody(segment.GetPartNiceText(10), path + "10");
            var offset = HyperLinkInBody(segment.GetPartNiceText(7), path + "7");
            var offsetUnits = HyperLinkInBody(segment.GetPartNiceText(8), path + "8");

            // The two-argument NewLine puts the location after a line break, or on its own when
            // the sentence is empty. Only the sentence is capitalised.
            return locationCodeText +
               Body( NewLine(CapitalFirstLetter(HasText("in ", Space(status), "status, ") +
                      HasText("", Space(action), "") +
                      HasText("starting at ", Space(startTime)) +
                      Space(HasText("lasting ", duration, units)) +
                      HasText("offset by ", Space(offset), offsetUnits) +  
                      HasText(", ", outcome, "")), HasText("Location: ", location, ""))) +
                Paragraph();

        }


        //AIP - Appointment Information - Personnel Resource   
        private string GetAip(Segment segment)
        {
            // Builds the personnel resource block. Field 3 is read as a person by GetDoctor, and
            // the timing phrases use fields 6 to 12 as in GetAil.
            string path = segment.LocationCode + "-";
            var locationCodeText = HyperLink(Header("AIP - Appointment Information - Personnel Resource Segment (" + segment.LocationCode + "):"), path + "3");

            var location = GetDoctor(segment, 3);

            var personnelType = HyperLinkInBody(segment.GetPartNiceText(4, 2), path + "4.2");

            var status = HyperLinkInBody(segment.GetPartNiceText(12), path + "12");
            var action = HyperLinkInBody(HasText("actioned as ", DescriptionManager.GetDataTableDescription(segment.GetPart(2)).ToLower()), path + "2");
            var outcome = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(11)).ToLower(), path + "11");
            var startTime = HyperLinkInBody(Helpers.ParseISO8601StringToString(segment.GetPartNiceText(6), ""), path + "6");
            var duration = HyperLinkInBody(segment.GetPartNiceText(9), path + "9");
            var units = HyperLinkInBody(segment.GetPartNiceText(10), path + "10");
            var offset = HyperLinkInBody(segment.GetPartNiceText(7), path + "7");
            var offsetUnits = HyperLinkInBody(segment.GetPartNiceText(8), path + "8");

            // The person line is labelled with the field 4 component 2 text plus a colon when
            // present, or "Personal: " otherwise. The line is dropped when the person is blank.
            return locationCodeText +
               Body(NewLine(CapitalFirstLetter(HasText("in ", Space(status), "status, ") +
                      HasText("", Space(action), "") +
                      HasText("starting at ", Space(startTime)) +
                      Space(HasText("lasting ", duration, units)) +
                      HasText("offset by ", Space(offset), offsetUnits) +
                      HasText(", ", outcome, "")), HasText(Sustitute("Personal: ", HasText("", personnelType, ": ")), location, ""))) +
                Paragraph();

        }

        //AIG - Appointment Information - General Resource
        private string GetAig(Segment segment)
        {
            // Builds the general resource block. The timing fields here run from 8 to 14, two
            // higher than in GetAil for the same phrases. The resource and its identifier type
            // come from fields 6 and 7.
            string path = segment.LocationCode + "-";
            var locationCodeText = HyperLink(Header("Appointment Information - General Resource Segment (" + segment.LocationCode + "):"), path + "3");

            var resource = HyperLinkInBody(segment.GetPartNiceText(6), path + "6");

            // Sustitute returns its second argument unless that is blank, so field 7 component 2
            // is preferred and the whole field 7 text is the fallback.
            var identifierType = Sustitute(HyperLinkInBody(segment.GetPartNiceText(7), path + "7"), HyperLinkInBody(segment.GetPartNiceText(7, 2), path + "7.2"));

            var observationCode = HyperLinkInBody(segment.GetPartNiceText(4), path + "4");
            var observationDescription = HyperLinkInBody(segment.GetPartNiceText(4, 2), path + "4.2");

            var status = HyperLinkInBody(segment.GetPartNiceText(14), path + "14");
            var action = HyperLinkInBody(HasText("actioned as ", DescriptionManager.GetDataTableDescription(segment.GetPart(2)).ToLower()), path + "2");
            var outcome = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(13)).ToLower(), path + "13");
            var startTime = HyperLinkInBody(Helpers.ParseISO8601StringToString(segment.GetPartNiceText(8), ""), path + "8");
            var duration = HyperLinkInBody(segment.GetPartNiceText(11), path + "11");

            // Same preference as for field 7: component 2 of field 12 first, then the whole field
            // 12 text.
            var durationUnits = Sustitute(HyperLinkInBody(segment.GetPartNiceText(12), path + "12"), HyperLinkInBody(segment.GetPartNiceText(12, 2), path + "12.2"));
            var offset = HyperLinkInBody(segment.GetPartNiceText(9), path + "9");
            var offsetUnits = HyperLinkInBody(segment.GetPartNiceText(10), path + "10");

            // The identifier type is the right-hand part of the resource phrase, so it shows only
            // when field 6 has text.
            return locationCodeText +
               Body(CapitalFirstLetter(HasText("", Space(resource), Space(identifierType)) +
                      HasText("", Space(observationCode)) +
                      HasText("", Space(observationDescription)) +
                      HasText("in ", Space(status), "status, ") +
                      HasText("", Space(action), "") +
                      HasText("starting at ", Space(startTime)) +
                      Space(HasText("lasting ", duration, durationUnits)) +
                      HasText("offset by ", Space(offset), offsetUnits) +  
                      HasText(", ", outcome, ""))) +
                Paragraph();

        }


        //ROL - Role
        private string GetRol(Segment segment)
        {
            // Builds the role block: the coded action (field 2), the person in field 4, the coded
            // role (field 3) after "in to role of", and the start time from field 5. The header
            // links to field 1.
            string path = segment.LocationCode + "-";
            var locationCodeText = HyperLink(Header("Role (" + segment.LocationCode + "):"), path + "1");
            var actionType = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(2)).ToLower(), path + "2");
            var roleType = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(3)).ToLower(), path + "3");
            var person = GetDoctor(segment, 4);
            var startTime = HyperLinkInBody(Helpers.ParseISO8601StringToString(segment.GetPartNiceText(5), ""), path + "5");

            return locationCodeText +
                   Body(CapitalFirstLetter(Space(actionType) + Space(person) + 
                        HasText("in to role of ", Space(roleType)) +
                        HasText("starting ", Space(startTime), "")))+
                Paragraph();
        }

        //IN1 - Insurance
        private string GetIn1(Segment segment)
        {
            // Builds the insurance block: the policy number from field 36 in parentheses, the
            // company from field 4, and the plan dates from fields 12 and 13.
            string path = segment.LocationCode + "-";
            var locationCodeText = HyperLink(Header("Insurance (" + segment.LocationCode + "):"), path + "36");

            var insuranceCompanyName = HyperLinkInBody(segment.GetPartNiceText(4), path + "4");
            var policyNumber = HyperLinkInBody(Id(segment.GetPartNiceText(36)), path + "36");
            var planEffective = HyperLinkInBody(Helpers.ParseISO8601StringToString(segment.GetPartNiceText(12), ""), path + "12");
            var planExpires = HyperLinkInBody(Helpers.ParseISO8601StringToString(segment.GetPartNiceText(13), ""), path + "13");

            // The expiry phrase is the right-hand part of the "starting" phrase, so an expiry date
            // shows only when an effective date exists.
            return locationCodeText +
                   Body(CapitalFirstLetter(Space(policyNumber) + 
                         HasText("Insured by ", Space(insuranceCompanyName)) +                         
                         HasText("starting ", Space(planEffective), 
                                HasText("and expiring ", Space(planExpires))))) +
                Paragraph();
        }


        //TXA - Transcription Document Header
        private string GetTxa(Segment segment)
        {
            // Builds the document header block. Field 12 goes in parentheses ahead of the
            // capitalised sentence, so it is never capitalised itself. Fields 2, 3, 17, 18, 19 and
            // 20 are coded descriptions, and fields 5, 9, 10 and 11 are people listed on separate
            // lines.
            string path = segment.LocationCode + "-";
            var locationCodeText = HyperLink(Header("Transcription Document Header (" + segment.LocationCode + "):"), path + "12");
            var filename = HyperLinkInBody(Id(segment.GetPartNiceText(12)), path + "12");
            var type = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(2)).ToLower(), path + "2");
            var purpose = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(3)).ToLower(), path + "3");

            var status = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(17)).ToLower(), path + "17");
            var primarySecurity = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(18)).ToLower(), path + "18");
            var primaryActivity = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(19)).ToLower(), path + "19");
            var originalDocumentType = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(20)).ToLower(), path + "20");

            var enteredBy = GetDoctor(segment, 5);

            var originatedFrom = GetDoctor(segment, 9);            

            var assignedAuthenticator = GetDoctor(segment, 10);
            var transcriptionist = GetDoctor(segment, 11);

            // The conjunctions depend on which of fields 18 and 19 are present. With both, the
            // text reads "that is <18> and is <19> is stored as <20>". With only 19 it reads "is
            // <19> and is stored as <20>", with only 18 "that is <18> is stored as <20>", and with
            // neither "is stored as <20>".
            return locationCodeText +
                   Body(Space(filename) + CapitalFirstLetter(
                   An(Space(type)) +  
                         HasText("of type ", Space(purpose)) +
                         HasText("in the status of ", Space(status)) +
                         HasText("that is ", Space(primarySecurity)) +
                         HasText(ExistsThen(primarySecurity, "and ") + "is ", Space(primaryActivity)) +
                         HasText(NotExistsThen(primarySecurity, ExistsThen(primaryActivity, "and ")) + "is stored as ", Space(originalDocumentType)))
                   +
                   NewLine(HasText("Entered by: ", enteredBy, "")) +
                   NewLine(HasText("Originated from: ", originatedFrom, "")) +
                   NewLine(HasText("Assigned Authenticator: ", assignedAuthenticator, "")) +
                   NewLine(HasText("Transcribed by: ", transcriptionist, ""))) +

                   Paragraph();
        }

        //MSA - Message Acknowledgment
        private string GetMsa(Segment segment)
        {
            // Builds the acknowledgment block. It shows field 2 in parentheses, the sequence
            // numbers from fields 3 and 4, field 5, and the coded field 1 after "Coded as". The
            // coded field 6 follows after "Error due to" on its own line.
            string path = segment.LocationCode + "-";
            var id = HyperLinkInBody(Id(segment.GetPartNiceText(2)), path + "2");
            var locationCodeText = HyperLink(Header("Message Acknowledgment (" + segment.LocationCode + "):"), path + "2");

            // The label sits inside the link text and disappears with a blank description.
            var acknowledgmentCode = HyperLinkInBody(HasText("Coded as ", DescriptionManager.GetDataTableDescription(segment.GetPart(1)).ToLower()), path + "1");
            var sequenceNumber = HyperLinkInBody(segment.GetPartNiceText(3), path + "3");
            var expectedSequenceNumber = HyperLinkInBody(segment.GetPartNiceText(4), path + "4");
            var delayedType = HyperLinkInBody(segment.GetPartNiceText(5), path + "5");

            var errorCondition = HyperLinkInBody(HasText("Error due to ", DescriptionManager.GetDataTableDescription(segment.GetPart(6)).ToLower()), path + "6");

            return locationCodeText +
                   Body(CapitalFirstLetter(
                   Space(id) +  
                   Space(sequenceNumber) +
                   HasText("expected sequence number ", Space(expectedSequenceNumber), ", ") +
                   HasText("delayed acknowledgment type ", Space(delayedType)) +
                   Space(acknowledgmentCode) +
                    NewLine(Space(errorCondition)))) +
                Paragraph();
        }


        //RF1 - Referral Information
        private string GetRF1(Segment segment)
        {
            // Builds the referral block. Field 6 goes in parentheses ahead of the sentence. Fields
            // 7, 8 and 9 each get a line with the formatted date followed by its relative time in
            // parentheses.
            string path = segment.LocationCode + "-";

            var locationCodeText = HyperLink(Header("Referral Infomation (" + segment.LocationCode + "):"), path + "6");
            var identifier = HyperLinkInBody(Id(segment.GetPartNiceText(6)), path + "6");

            var issuingProvider = HyperLinkInBody(segment.GetPartNiceText(3, 2).ToLower(), path + "3.2");            

            // The coded status of field 1 becomes a capitalised heading prefix, followed by "
            // request for " before the normal header. Both vanish when the status has no
            // description.
            var referralStatus = HyperLink(Header(CapitalFirstLetter(DescriptionManager.GetDataTableDescription(segment.GetPart(1)).ToLower())), path + "1");
            // Replace swaps only an exact whole-string match, so a priority description of
            // "routine" reads "is required routinely"; any other wording is kept.
            var referralPriority = HyperLinkInBody(Replace(DescriptionManager.GetDataTableDescription(segment.GetPart(2)).ToLower(), "routine", "routinely"), path + "2");
            var referralType = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(3)).ToLower(), path + "3");
            var referralCategory = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(4)).ToLower(), path + "4");
            var disciplines = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(5)).ToLower(), path + "5");
            var requestableConditions = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(10)).ToLower(), path + "10");

            var effectiveFrom = HyperLinkInBody(Helpers.ParseISO8601StringToString(segment.GetPartNiceText(7), ""), path + "7");
            var effectiveFromInWords = HyperLinkInBody(Helpers.GetTimeAgo(segment.GetPartNiceText(7)), path + "7");

            var expiers = HyperLinkInBody(Helpers.ParseISO8601StringToString(segment.GetPartNiceText(8), ""), path + "8");
            var expiersInWords = HyperLinkInBody(Helpers.GetTimeAgo(segment.GetPartNiceText(8)), path + "8");

            var processedDate = HyperLinkInBody(Helpers.ParseISO8601StringToString(segment.GetPartNiceText(9), ""), path + "9");
            var processedDateInWords = HyperLinkInBody(Helpers.GetTimeAgo(segment.GetPartNiceText(9)), path + "9");

            // The "to" phrase prefers field 3 component 2 and falls back to the field 3
            // description when that component is blank. The disciplines phrase takes "a" or "an"
            // from An, giving for example "an <field 5> referral ".
            return HasText("", referralStatus, Header(" request for ")) +  
                   locationCodeText +
                   Body(
                   Space(identifier) + 
                   CapitalFirstLetter(
                   An(HasText("", disciplines, " referral ")) +
                         HasText("to ", Sustitute(Space(referralType), Space(issuingProvider))) +
                         HasText("requesting ", Space(referralCategory)) +
                         HasText("is required ", Space(referralPriority)) +
                         HasText("due to ", Space(requestableConditions)))                   +
                   NewLine(HasText("Effective from: ", effectiveFrom, " (" + effectiveFromInWords + ")")) +
                   NewLine(HasText("Expires on: ", expiers, " (" + expiersInWords + ")")) +
                   NewLine(HasText("Processed on: ", processedDate, " (" + processedDateInWords + ")"))) +
                Paragraph();
        }

        //PRD - Provider Data
        private string GetPrd(Segment segment)
        {
            // Builds the provider block. It uses the coded role of field 1, the name from field 2
            // component 2 then component 1 with field 7 in parentheses, and the city from field 3
            // component 3. The contact method comes from field 6 and the start and end dates from
            // fields 8 and 9.
            string path = segment.LocationCode + "-";
            var locationCodeText = HyperLink(Header("Provider Data (" + segment.LocationCode + "):"), path + "7");
            var id = HyperLinkInBody(Id(segment.GetPartNiceText(7)), path + "7");
            var preferredProviderRole = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(1)).ToLower(), path + "1");
            var preferredContactMethod = HyperLinkInBody(DescriptionManager.GetDataTableDescription(segment.GetPart(6)).ToLower(), path + "6");
            var effectiveStartDate = HyperLinkInBody(Helpers.ParseISO8601StringToString(segment.GetPartNiceText(8), ""), path + "8");
            var effectiveStartDateInWords = HyperLinkInBody(Helpers.GetTimeAgo(segment.GetPartNiceText(8)), path + "8");
            var effectiveEndDate = HyperLinkInBody(Helpers.ParseISO8601StringToString(segment.GetPartNiceText(9), ""), path + "9");
            var effectiveEndDateInWords = HyperLinkInBody(Helpers.GetTimeAgo(segment.GetPartNiceText(9)), path + "9");
            var surname = HyperLinkInBody(Capital(segment.GetPartNiceText(2, 2)), path + "2.2");
            var forename = HyperLinkInBody(Capital(segment.GetPartNiceText(2, 1)), path + "2.1");
            var city = HyperLinkInBody(Capital(segment.GetPartNiceText(3,3)), path + "3.3");

            // The name is capitalised on its own because it follows "The <role> is ". "unknown "
            // stands in when the name and id are all blank.
            return locationCodeText +
                Body(CapitalFirstLetter(HasText("The ", preferredProviderRole, " is ") +  
                         CapitalFirstLetter( Sustitute("unknown ", Space(surname) + Space(forename) + id)) +  
                         HasText("from ", Space(city), "") +
                         HasText("prefers contact by ", Space(preferredContactMethod)))                   
                   +
                   NewLine(HasText("Effective start: ", effectiveStartDate, " (" + effectiveStartDateInWords + ")")) +
                   NewLine(HasText("Effective end: ", effectiveEndDate, " (" + effectiveEndDateInWords + ")"))) +

                   Paragraph();
        }


        /// <summary>
        /// Appends one space to non-blank text and turns blank or null text into an empty string.
        /// This lets phrases be concatenated without double spaces or stray gaps.
        /// </summary>
        static string Space(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            return text + " ";
        }

        /// <summary>
        /// Ends each segment block with a line break.
        /// </summary>
        static string Paragraph()
        {
            return Environment.NewLine;
        }

        /// <summary>
        /// Wraps escaped text in a Run 10 pixels larger than the configured story font size; with a
        /// size of 4 the run is 14px.
        /// </summary>
        static string Header(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            return @"<Run FontSize=""" + (SharedSettings.MessageStoryFontSize + 10).ToString() + @"px"">" + EscapeMarkup(text) + "</Run>";
        }

        /// <summary>
        /// Wraps text in a Run 8 pixels larger than the configured size. The text is not escaped
        /// here because it already carries markup from HyperLinkInBody, whose closing and reopening
        /// tags rely on this enclosing Run. Sizes above 1 start the body on a new line; otherwise
        /// it follows the header after a single space.
        /// </summary>
        static string Body(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            var prefix = " ";
            if (SharedSettings.MessageStoryFontSize > 1)
            {
                prefix = Environment.NewLine;
            }

            return prefix + @"<Run FontSize=""" + (SharedSettings.MessageStoryFontSize + 8).ToString() + @"px"">" + text + "</Run>";
        }

        /// <summary>
        /// Same size as Body but red. The text is escaped here because it arrives as plain text.
        /// </summary>
        static string ValidationErrorBody(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            return @"<Run Foreground=""Red"" FontSize=""" + (SharedSettings.MessageStoryFontSize + 8).ToString() + @"px"">" + EscapeMarkup(text) + "</Run>";
        }

        /// <summary>
        /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, double quote and apostrophe with XML
        /// entities; null passes through as null.
        /// </summary>
        private static string EscapeMarkup(string text)
        {
            if (text == null)
            {
                return null;
            }

            return SecurityElement.Escape(text);
        }

        /// <summary>
        /// Wraps text in a Hyperlink that uses the Help command with the field path as its
        /// parameter. Only the path is escaped, because callers pass already-built Run markup as
        /// the text.
        /// </summary>
        static string HyperLink(string text, string path)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            return @"<Hyperlink Command=""Help"" CommandParameter=""" + EscapeMarkup(path) + @""">" + text + "</Hyperlink>";
        }
        /// <summary>
        /// Closes the enclosing Run, adds a Hyperlink with body-sized font and escaped text, then
        /// opens a fresh Run of the same size, so the result is well formed only inside Body. Blank
        /// text gives an empty string, which is how missing fields disappear from the story.
        /// </summary>
        static string HyperLinkInBody(string text, string path)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            return @"</Run><Hyperlink FontSize=""" + (SharedSettings.MessageStoryFontSize + 8).ToString() + @"px"" Command=""Help"" CommandParameter=""" + EscapeMarkup(path) + @""">" + EscapeMarkup(text) + @"</Hyperlink><Run FontSize=""" + (SharedSettings.MessageStoryFontSize + 8).ToString() + @"px"">";
        }

        /// <summary>
        /// Prefixes a line break, or returns empty for blank text so absent lines leave no gap.
        /// </summary>
        static string NewLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            return Environment.NewLine + text;
        }

        /// <summary>
        /// Joins two parts with a line break, or returns the second part alone when the first is
        /// blank. The second part is not checked.
        /// </summary>
        static string NewLine(string text1, string text2)
        {
            if (string.IsNullOrWhiteSpace(text1))
            {
                return text2;
            }

            return text1 + Environment.NewLine + text2;
        }

        /// <summary>
        /// Uppercases the first character and lowercases the rest, so "SMITH" and "sMITH" both
        /// become "Smith". It does not skip markup, so it is applied to raw field text before
        /// linking.
        /// </summary>
        public static string Capital(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }
            return text.First().ToString().ToUpper() + String.Join("", text.Skip(1)).ToLower();
        }        

        /// <summary>
        /// Uppercases the first visible character. When text starts with tags, the loop skips every
        /// back-to-back tag, so "&lt;/Run&gt;&lt;Hyperlink ...&gt;male" becomes
        /// "&lt;/Run&gt;&lt;Hyperlink ...&gt;Male". When the text is only tags, or the first "&lt;"
        /// has no closing "&gt;", it falls through to uppercasing the first character, a "&lt;"
        /// that stays as it is.
        /// </summary>
        public static string CapitalFirstLetter(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            if (text.StartsWith("<", StringComparison.Ordinal))
            {
                int p = 0;
                // Each pass jumps past one "<...>" tag and stops at the first character that is
                // not "<".
                while (p < text.Length && text[p] == '<')
                {
                    int q = text.IndexOf(">", p, StringComparison.Ordinal) + 1;
                    if (q == 0)
                    {
                        break;
                    }
                    p = q;
                }
                if (p > 0 && p < text.Length)
                {
                    return text.Substring(0, p) + text.Substring(p, 1).ToUpper() + text.Substring(p + 1);
                }
            }

            return text.Substring(0, 1).ToUpper() + (text.Substring(1));
        }

        /// <summary>
        /// Adds the trailing space first, then Capital lowercases everything after the first
        /// character: "jONES" becomes "Jones ".
        /// </summary>
        public static string CapitalSpace(string text)
        {
            return Capital(Space(text));
        }

        /// <summary>
        /// Returns the text only when the condition string is non-blank; GetTxa uses it to pick
        /// conjunctions based on whether an earlier phrase was written.
        /// </summary>
        private string ExistsThen(string condition, string texttoShow)
        {
            if (string.IsNullOrWhiteSpace(condition))
            {
                return "";
            }

            return texttoShow;
        }

        /// <summary>
        /// The inverse of ExistsThen: returns the text only when the condition is blank.
        /// </summary>
        private string NotExistsThen(string condition, string texttoShow)
        {
            if (!string.IsNullOrWhiteSpace(condition))
            {
                return "";
            }

            return texttoShow;
        }

        /// <summary>
        /// Prefixes a label only when the value is non-blank, so the label disappears along with
        /// the value.
        /// </summary>
        private string HasText(string left, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            return left + text;
        }

        /// <summary>
        /// Three-part form: label and trailing text both disappear with a blank value. For example,
        /// ("in ", "active ", "status, ") gives "in active status, ", while ("in ", "", "status, ")
        /// gives "".
        /// </summary>
        static string HasText(string left, string text, string right)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            return left + text + right;
        }

        /// <summary>
        /// Returns the text unless it is blank, in which case the first argument is returned. The
        /// fallback comes first, so Sustitute(a, b) prefers b.
        /// </summary>
        static string Sustitute(string substituteText, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return substituteText;
            }

            return text;
        }

        /// <summary>
        /// Substitutes only on exact, case-sensitive equality of the whole string; partial matches
        /// are left alone.
        /// </summary>
        static string Replace(string text, string unwantedText, string substituteText)
        {
            if (text == unwantedText)
            {
                return substituteText;
            }

            return text;
        }

        /// <summary>
        /// Chooses "a" or "an" from the first visible letter, skipping at most two leading tags
        /// such as the "&lt;/Run&gt;&lt;Hyperlink ...&gt;" pair written by HyperLinkInBody. The
        /// article is placed before the markup. The choice is by letter alone: a, e, i, o or u in
        /// either case gives "an".
        /// </summary>
        static string An(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            int startPosition = 0;
            if (text.StartsWith("<", StringComparison.Ordinal))
            {
                int p = text.IndexOf(">", StringComparison.Ordinal) + 1;
                if (p > 0)
                {
                    startPosition = p;

                    // A second tag directly after the first is skipped too; a third would be read
                    // as text.
                    if (text.Substring(startPosition, 1).StartsWith("<", StringComparison.Ordinal))
                    {
                        p = text.IndexOf(">", p + 1, StringComparison.Ordinal) + 1;
                        if (p > 0)
                        {
                            startPosition = p;
                        }
                    }
                }
            }

            if ("aeiou".IndexOf(text.Substring(startPosition, 1), StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return "an " + text;
            }

            return "a " + text;
        }

        /// <summary>
        /// Wraps non-blank text in parentheses with a trailing space, so "123" becomes "(123) ";
        /// blank input gives an empty string.
        /// </summary>
        static string Id(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            return "(" + text + ") ";
        }
    }
}
