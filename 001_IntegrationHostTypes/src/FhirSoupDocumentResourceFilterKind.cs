/*
 * Selects the test a FHIR resource filter applies, as each member's trailing comment states;
 * members number from zero in declared order, so inserting one shifts every later value.
 */
namespace IntegrationHost.Types
{
    public enum FhirSoupDocumentResourceFilterKind
    {
        Text,       // plain substring (Contains) against raw FHIR JSON
        ResourceType,     // exact resource-type match
        /// <summary>
        /// Both parts must be non-empty, so an identifier with a system but no value does not
        /// match.
        /// </summary>
        Identifier,       // Identifier[*].system is not empty AND Identifier[*].value is not empty
        /// <summary>
        /// Either branch is enough: a resource with no subject reference but a patient identifier
        /// value still matches.
        /// </summary>
        PatientOrSubject, // Subject[1].reference is not empty OR Patient[1].identifier[*].value is not empty
        CodeSystem,       // equality test between Code[*].system and a Variable (or vice versa)
        Status,           // string equality test on .status
        Date,             // date comparison against the file-level receipt date
        Profile,          // string equality test on .meta.profile[*]
        Tag,              // string test on .meta.tag[*] (system and/or code)
        Security,         // string test on .meta.security[*] (system and/or code)
        ValidationSeverity, // none / any / error / warning / information
        UnresolvedReferences, // at least N Reference.reference that don't match another resource's .id inside the same Bundle
        FhirPath,         // engine-level filter; the full FHIRPath expression is stored in the filter's ValueArgument
    }
}
