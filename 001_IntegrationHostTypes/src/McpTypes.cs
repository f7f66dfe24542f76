/*
 * Defines the JSON shapes of a read-only workflow snapshot. The root holds activities and
 * variables; each activity holds settings, transformers, filters and templates; values nest as
 * recursive path, literal or composite trees. Newtonsoft.Json writes them, and most optional
 * members carry NullValueHandling.Ignore, so setting one to null drops it from the output instead
 * of writing null. The root has two in-place reductions for when sharing is off:
 * WithholdMessageContent blanks template bodies and value evidence but keeps structure, while
 * WithholdDetails empties almost everything except activity identities. Both mutate the same
 * instance, so they only affect output if called before it is serialized.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace IntegrationHost.Types
{
    /// <summary>
    /// Read-only authoring view of one workflow, returned by the MCP workflow-details bridge. Every field is a
    /// plain value; no lookup table deployment/URI, file reference, database connection string or encrypted value
    /// may be carried over this type. Enum-typed fields are transported as their (stable) display-name strings.
    /// </summary>
    [SuppressMessage("Sonar.CodeSmell", "S1104:Fields should not have public accessibility.", Justification = "Plain MCP bridge DTO matching the rest of this assembly.")]
    public sealed class WorkflowDesignerMcpWorkflowSnapshot
    {

        /// <summary>Per-workflow revision; advances on every content change of this workflow.</summary>
        public long Revision { get; set; }

        /// <summary>Project switch: message content may be shared with an out-of-process agent.</summary>
        public bool AllowMessageDataSharing { get; set; }

        /// <summary>True when any element list was bounded by the bridge limits.</summary>
        public bool DetailsTruncated { get; set; }

        /// <summary>Continuation page for the next disclosure; null when none.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public WorkflowDesignerMcpValuePage ValuePage { get; set; }

        /// <summary>Drops every content-disclosing part (template bodies, value evidence, unresolved counts)
        /// leaving the workflow structure intact.</summary>
        public void WithholdMessageContent()
        {
            // Marking the snapshot itself as non-sharing keeps the flag consistent with the
            // content removed below. A reader of the serialized result can then tell that sharing
            // was off without inspecting each template.
            this.AllowMessageDataSharing = false;
            // A continuation page points at further value disclosures. With content withheld there
            // is nothing more to page through, and null makes the member vanish from the JSON
            // because of its Ignore setting.
            this.ValuePage = null;
            // Becomes true only when a template written this session, which the loops leave
            // intact, still carries ElidedValues. It is never reset once set, and it alone decides
            // at the end whether Notice survives.
            var valueEvidenceElided = false;
            // Activities defaults to an empty array but has a public setter, so a null assigned by
            // a caller or by deserialization is treated as no activities instead of throwing.
            foreach (var activity in this.Activities ?? System.Array.Empty<WorkflowDesignerMcpWorkflowActivity>())
            {
                // Null entries in the array are skipped, so one hole does not stop the scrub of
                // the activities after it.
                if (activity == null)
                {
                    continue;
                }

                // Templates can also be null after deserialization; the same empty-array fallback
                // turns that into no iterations.
                foreach (var template in activity.Templates ?? System.Array.Empty<WorkflowDesignerMcpWorkflowTemplate>())
                {
                    if (template == null)
                    {
                        continue;
                    }

                    // WrittenThisSession is a nullable bool, so only an explicit true takes this
                    // branch; null and false both fall through to the scrub below. For example, a
                    // template with WrittenThisSession null and Content "<a/>" is scrubbed, while
                    // one with true keeps its body.
                    if (template.WrittenThisSession == true)
                    {
                        // A session-written template keeps its ElidedValues in the output, so
                        // evidence is still being disclosed and the notice about it must stay.
                        if (template.ElidedValues != null)
                        {
                            // One such template anywhere in the workflow is enough to keep Notice;
                            // later templates cannot turn the flag back off.
                            valueEvidenceElided = true;
                        }

                        // Continuing here leaves Content, ElidedValues, UnresolvedBindingCount and
                        // Withheld exactly as they were. A body written in the current session is
                        // therefore still returned even when project content is withheld.
                        continue; // session content is not project state
                    }

                    // Only a template that had a body, or was already marked withheld, is
                    // rewritten. One with neither keeps its fields and stays unmarked, which
                    // preserves the difference between withheld and merely unavailable. Example:
                    // Content "<a/>" gives Content null and Withheld true, while Content null with
                    // Withheld null is left untouched.
                    if (template.Content != null || template.Withheld == true)
                    {
                        // With NullValueHandling.Ignore the Content member disappears from the
                        // JSON rather than being written as null.
                        template.Content = null;
                        // The elided signatures belong to the body that is being removed, so they
                        // are dropped with it.
                        template.ElidedValues = null;
                        // The unresolved-token count is one of the content-disclosing parts named
                        // in the method summary, so it goes as well and its member is omitted from
                        // the output.
                        template.UnresolvedBindingCount = null;
                        // True tells the reader the body exists but was held back. Because the
                        // condition above also matches Withheld == true, calling this method twice
                        // on the same snapshot produces the same result as calling it once.
                        template.Withheld = true;
                    }
                }

                // Named templates follow the same rules as the main templates above. They have no
                // UnresolvedBindingCount, so only Content, ElidedValues and Withheld are touched.
                foreach (var namedTemplate in activity.NamedTemplates ?? System.Array.Empty<WorkflowDesignerMcpWorkflowNamedTemplate>())
                {
                    if (namedTemplate == null)
                    {
                        continue;
                    }

                    // Same explicit-true test as for main templates; a null or false flag sends
                    // the named template to the scrub below.
                    if (namedTemplate.WrittenThisSession == true)
                    {
                        // A session-written named template that still carries evidence keeps the
                        // notice alive, just like a main template.
                        if (namedTemplate.ElidedValues != null)
                        {
                            valueEvidenceElided = true;
                        }

                        // Left unchanged for the same reason as session-written main templates:
                        // its body and evidence stay in the output.
                        continue; // session content is not project state
                    }

                    // A named template with no body and no withheld mark is left as it is, keeping
                    // it distinguishable from one that was held back.
                    if (namedTemplate.Content != null || namedTemplate.Withheld == true)
                    {
                        namedTemplate.Content = null;
                        namedTemplate.ElidedValues = null;
                        // Marks the body as held back rather than missing, matching the
                        // main-template branch, and keeps a repeated call stable.
                        namedTemplate.Withheld = true;
                    }
                }
            }

            // The notice is kept only when current-session content still carries value evidence.
            if (!valueEvidenceElided)
            {
                // Notice is cleared whenever no session-written template still shows evidence.
                // Otherwise whatever notice the snapshot already held is kept as is, not
                // rewritten. Example: one activity with a scrubbed template and a session-written
                // template carrying two elided values leaves the flag true, so Notice stays.
                this.Notice = null;
            }
        }

        /// <summary>Drops every authoring detail (project selection included) leaving only inventory identity counts.</summary>
        public void WithholdDetails()
        {
            // Unlike WithholdMessageContent, nothing is exempt here: Templates and NamedTemplates
            // are replaced wholesale below, so current-session bodies go too. What remains is
            // Revision, WorkflowName, the Activities array, and each activity's Id, Name, Kind,
            // ParentId and Enabled.
            this.AllowMessageDataSharing = false;
            // Cleared unconditionally, even if session evidence existed, because the templates
            // that notice describes are removed below.
            this.Notice = null;
            this.ValuePage = null;
            // Reset because every bounded element list is emptied, so no truncation remains to
            // report.
            this.DetailsTruncated = false;
            // The root-level name lists all carry NullValueHandling.Ignore, so setting them to
            // null omits them from the JSON entirely instead of writing empty arrays.
            this.CustomTransformers = null;
            this.CustomActivities = null;
            this.DataTables = null;
            this.LookupTables = null;
            this.GlobalVariables = null;
            this.DatabaseConnectionReferences = null;
            // ProjectContext is the project selection named in the method summary; removing it
            // hides which project the workflow is bound to.
            this.ProjectContext = null;
            // Variables has no Ignore attribute and a non-null default, so it becomes an empty
            // array. It then serializes as [] and can still be iterated without a null check.
            this.Variables = System.Array.Empty<WorkflowDesignerMcpWorkflowVariable>();
            // Only each activity's contents are emptied; the array and its length stay, so the
            // activity count and identities remain. For example, three activities still appear as
            // three entries, each reduced to identity fields.
            foreach (var activity in this.Activities ?? System.Array.Empty<WorkflowDesignerMcpWorkflowActivity>())
            {
                if (activity != null)
                {
                    // Settings also lacks the Ignore attribute; a new empty dictionary writes {}
                    // and keeps the non-null value the property starts with.
                    activity.Settings = new System.Collections.Generic.Dictionary<string, string>();
                    // The optional per-activity members carry the Ignore attribute, so nulling
                    // them makes them vanish from the output like the root-level lists.
                    activity.DocumentationNote = null;
                    activity.ConfigurationChoices = null;
                    activity.HttpInboundVariables = null;
                    activity.CollectionFormatters = null;
                    activity.CollectionItems = null;
                    activity.CustomParameters = null;
                    // The four ordered collections without the Ignore attribute become empty
                    // arrays instead of null, matching their initial values and serializing as [].
                    activity.Transformers = System.Array.Empty<WorkflowDesignerMcpWorkflowTransformer>();
                    activity.Filters = System.Array.Empty<WorkflowDesignerMcpWorkflowFilter>();
                    // Replacing Templates and NamedTemplates also drops session-written bodies and
                    // their ElidedValues, which is why Notice was cleared unconditionally above.
                    activity.Templates = System.Array.Empty<WorkflowDesignerMcpWorkflowTemplate>();
                    activity.NamedTemplates = System.Array.Empty<WorkflowDesignerMcpWorkflowNamedTemplate>();
                }
            }
        }

        /// <summary>Workflow name.</summary>
        public string WorkflowName { get; set; } = string.Empty;

        /// <summary>Activities in definition order.</summary>
        public WorkflowDesignerMcpWorkflowActivity[] Activities { get; set; } = System.Array.Empty<WorkflowDesignerMcpWorkflowActivity>();

        /// <summary>Workflow-scoped variables in definition order.</summary>
        public WorkflowDesignerMcpWorkflowVariable[] Variables { get; set; } = System.Array.Empty<WorkflowDesignerMcpWorkflowVariable>();

        /// <summary>Configured custom transformer names.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string[] CustomTransformers { get; set; }

        /// <summary>Configured custom activity names.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string[] CustomActivities { get; set; }

        /// <summary>Configured data-table names.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string[] DataTables { get; set; }

        /// <summary>Configured lookup-table names (no deployment/URI).</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string[] LookupTables { get; set; }

        /// <summary>Global/application variable names.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string[] GlobalVariables { get; set; }

        /// <summary>Database connection references by name only (no connection strings/values).</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string[] DatabaseConnectionReferences { get; set; }

        /// <summary>Project (.btproj project context) name bound to this workflow, absent when none.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ProjectContext { get; set; }

        /// <summary>Bridge notice (for example that bodies were withheld on the current project scope).</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Notice { get; set; }
    }

    /// <summary>One activity's authoring view. Enum-typed values appear as their display-name strings.</summary>
    [SuppressMessage("Sonar.CodeSmell", "S1104:Fields should not have public accessibility.", Justification = "Plain MCP bridge DTO matching the rest of this assembly.")]
    public sealed class WorkflowDesignerMcpWorkflowActivity
    {

        /// <summary>Activity id.</summary>
        public System.Guid Id { get; set; }

        /// <summary>Activity name.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Canonical (FriendlyId) activity type name.</summary>
        public string Kind { get; set; } = string.Empty;

        /// <summary>Parent activity id, absent for root activities.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public System.Guid? ParentId { get; set; }

        /// <summary>Whether the activity is enabled.</summary>
        public bool Enabled { get; set; }

        /// <summary>Opaque scalar activity settings keyed by setting name (file-backed Ftp/Http inboxes bridge
        /// their traversal-rejecting path string through here). Values ride the bridge's UTF-8 transport budget;
        /// a token-unsafe or ceiling-exceeding value is rejected by the snapshot service.</summary>
        [SuppressMessage("Usage", "CA2227:Collection properties should be read only", Justification = "JSON deserializer must be able to set this property.")]
        public System.Collections.Generic.Dictionary<string, string> Settings { get; set; } = new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>Admitted author text for the activity-specific documentation surfaces: the {Subject}/Email
        /// message reference table, the TimeDelay design-time note, and the Pickup bridge note. Absent for
        /// activities without such a surface.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DocumentationNote { get; set; }

        /// <summary>Discrete design-time choices currently selected, for example BinaryTrimming's trim and
        /// encoded-text options.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public WorkflowDesignerMcpWorkflowConfigurationChoice[] ConfigurationChoices { get; set; }

        /// <summary>Public Http activity workflow variables that can receive authored mapping values.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public WorkflowDesignerMcpWorkflowInboundVariable[] HttpInboundVariables { get; set; }


        /// <summary>Ordered collection packaging formatters.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public WorkflowDesignerMcpWorkflowCollectionFormatter[] CollectionFormatters { get; set; }

        /// <summary>Static collection values owned by the activity.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public WorkflowDesignerMcpWorkflowCollectionItem[] CollectionItems { get; set; }

        /// <summary>Structured custom activity parameters derived from the descriptor.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public WorkflowDesignerMcpWorkflowCustomParameter[] CustomParameters { get; set; }

        /// <summary>Ordered transformer chain.</summary>
        public WorkflowDesignerMcpWorkflowTransformer[] Transformers { get; set; } = System.Array.Empty<WorkflowDesignerMcpWorkflowTransformer>();

        /// <summary>Filter groups (Or/And/Not nesting preserved as data).</summary>
        public WorkflowDesignerMcpWorkflowFilter[] Filters { get; set; } = System.Array.Empty<WorkflowDesignerMcpWorkflowFilter>();

        /// <summary>Main message templates with their slot.</summary>
        public WorkflowDesignerMcpWorkflowTemplate[] Templates { get; set; } = System.Array.Empty<WorkflowDesignerMcpWorkflowTemplate>();

        /// <summary>Named templates (addressed by storage name, not by the display label).</summary>
        public WorkflowDesignerMcpWorkflowNamedTemplate[] NamedTemplates { get; set; } = System.Array.Empty<WorkflowDesignerMcpWorkflowNamedTemplate>();
    }

    /// <summary>A structured custom activity parameter.</summary>
    [SuppressMessage("Sonar.CodeSmell", "S1104:Fields should not have public accessibility.", Justification = "Plain MCP bridge DTO matching the rest of this assembly.")]
    public sealed class WorkflowDesignerMcpWorkflowCustomParameter
    {

        /// <summary>Parameter name.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Designer editor kind.</summary>
        public string Editor { get; set; } = string.Empty;

        /// <summary>Current value for a ValueList selector.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Value { get; set; }

        /// <summary>Choices for a ValueList selector.</summary>
        public string[] Choices { get; set; } = System.Array.Empty<string>();
    }

    /// <summary>Binding expression inside a text value.</summary>
    [SuppressMessage("Sonar.CodeSmell", "S1104:Fields should not have public accessibility.", Justification = "Plain MCP bridge DTO matching the rest of this assembly.")]
    public sealed class WorkflowDesignerMcpWorkflowInlineExpression
    {

        /// <summary>Expression name (for example a route path).</summary>
        public string Name { get; set; }

        /// <summary>Zero-based occurrence ordinal among same-named expressions of the same kind.</summary>
        public int Occurrence { get; set; }

        /// <summary>Bound lookup table name.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string LookupTable { get; set; }
    }

    /// <summary>One activity transformer.</summary>
    [SuppressMessage("Sonar.CodeSmell", "S1104:Fields should not have public accessibility.", Justification = "Plain MCP bridge DTO matching the rest of this assembly.")]
    public sealed class WorkflowDesignerMcpWorkflowTransformer
    {

        /// <summary>Transformer id.</summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>Canonical (FriendlyId) transformer type name.</summary>
        public string Kind { get; set; } = string.Empty;

        /// <summary>Primary value (a constant input the transformer applies to).</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public WorkflowDesignerMcpWorkflowValue Source { get; set; }

        /// <summary>Binding expressions inside the primary value (full route machinery, in the display-token grammar).</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public WorkflowDesignerMcpWorkflowInlineExpression[] InlineExpressions { get; set; }

        /// <summary>Write destination (design-time root path, for example context.Id).</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DestinationPath { get; set; }

        /// <summary>Declared context variable (SetPreparedContext family).</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string VariableName { get; set; }

        /// <summary>Design-time sample value.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SampleValue { get; set; }

        /// <summary>Whether the sample is used as the default value.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? UseSampleAsDefault { get; set; }

        /// <summary>Whether the message structure may change.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? AllowMessageStructureToChange { get; set; }

        /// <summary>Free-form comment.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Comment { get; set; }

        /// <summary>Whether a failure is critical.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? Critical { get; set; }

        /// <summary>Custom transformer type name (Custom kind).</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string CustomTransformer { get; set; }

        /// <summary>Named parameter values with semantic binding components.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.Dictionary<string, WorkflowDesignerMcpWorkflowValue> CustomParameters { get; set; }

        /// <summary>Code input (IronPython v1).</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public WorkflowDesignerMcpTransformerCodeInput Code { get; set; }

        /// <summary>Optional AutoMapper row-formatting parameters ("UseCustomIteration" -> "x" flag, "UseCustomDynamicPath" -> destination suffix, any others opaque). Absent = unset; an empty dictionary keeps the row's stored parameter dictionary empty.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.Dictionary<string, string> RowFormatting { get; set; }
    }

    /// <summary>One condition-group leaf.</summary>
    [SuppressMessage("Sonar.CodeSmell", "S1104:Fields should not have public accessibility.", Justification = "Plain MCP bridge DTO matching the rest of this assembly.")]
    public sealed class WorkflowDesignerMcpWorkflowFilter
    {

        /// <summary>Leaf id.</summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>Canonical (FriendlyId) filter type name.</summary>
        public string Kind { get; set; } = string.Empty;

        /// <summary>Canonical comparison operator name.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Operator { get; set; }

        /// <summary>Join conjunction with the previous condition (And/Or).</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Conjunction { get; set; }

        /// <summary>Negation flag inside And/Or.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? Negated { get; set; }

        /// <summary>Case sensitivity flag.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? CaseSensitive { get; set; }

        /// <summary>Left operand (source path and/or literal).</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public WorkflowDesignerMcpWorkflowValue Source { get; set; }

        /// <summary>Right operand (single-value filters).</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public WorkflowDesignerMcpWorkflowValue Operand { get; set; }

        /// <summary>Non-footer left-operand parameter snapshot. Null when the wire side was absent entirely.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.Dictionary<string, string> SourceFormatting { get; set; }

        /// <summary>Non-footer right-operand/predicate parameter snapshot. Null when the wire side was absent entirely.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.Dictionary<string, string> OperandFormatting { get; set; }
    }

    /// <summary>Semantic value shape (path/literal/concat/select/mixed).</summary>
    [SuppressMessage("Sonar.CodeSmell", "S1104:Fields should not have public accessibility.", Justification = "Plain MCP bridge DTO matching the rest of this assembly.")]
    public sealed class WorkflowDesignerMcpWorkflowValue
    {

        /// <summary>Value kind (Literal/Path/ActivityPath/ContextPath/Concat/Select/Mixed).</summary>
        public string Kind { get; set; } = string.Empty;

        /// <summary>Owning activity for an ActivityPath value (null for ContextPath).</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Activity { get; set; }

        /// <summary>Binding role/root (Message/MessageProperty/GlobalVariable/Application).</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Role { get; set; }

        /// <summary>Document path component.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Path { get; set; }

        /// <summary>Expression name component (GlobalVariable name / MessageProperty name).</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        /// <summary>Literal text value.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Text { get; set; }

        /// <summary>Footer chain.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string[] Formatters { get; set; }

        /// <summary>Composite parts (Concat items or Select formatters).</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public WorkflowDesignerMcpWorkflowValue[] Parts { get; set; }
    }

    /// <summary>One message template.</summary>
    [SuppressMessage("Sonar.CodeSmell", "S1104:Fields should not have public accessibility.", Justification = "Plain MCP bridge DTO matching the rest of this assembly.")]
    public sealed class WorkflowDesignerMcpWorkflowTemplate
    {

        /// <summary>Template slot (for example OutputMessage, TemplateActivationDocument).</summary>
        public string Slot { get; set; } = string.Empty;

        /// <summary>Authored format name (for example Xml, Json).</summary>
        public string Format { get; set; } = string.Empty;

        /// <summary>Sample documents currently selectable for the hosted workflow. Absent when unavailable or truncated.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string[] AvailableSamples { get; set; }

        /// <summary>CT-2 unresolved binding-token count, absent when the corpus disclosure budget tripped.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? UnresolvedBindingCount { get; set; }

        /// <summary>The template body; absent when withheld (cross-project group) or undiscoverable.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Content { get; set; }

        /// <summary>Payload-dependent token signatures the declaration path withheld, for the declaring host's
        /// scrub check on modified custom activities. Absent when nothing was withheld.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public WorkflowDesignerMcpElidedValue[] ElidedValues { get; set; }

        /// <summary>Whether the body was withheld rather than merely unavailable.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? Withheld { get; set; }

        /// <summary>Whether the Content came from THIS server instance's current-session write (F1 honest
        /// "written this session" answer). Server-asserted only: absent on the corpus path and on the wire, whatever
        /// a client claimed — the declaring host preserves it independently of any revision check.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? WrittenThisSession { get; set; }
    }

    /// <summary>One named template (editor/HTTP-response templates).</summary>
    [SuppressMessage("Sonar.CodeSmell", "S1104:Fields should not have public accessibility.", Justification = "Plain MCP bridge DTO matching the rest of this assembly.")]
    public sealed class WorkflowDesignerMcpWorkflowNamedTemplate
    {

        /// <summary>Template id.</summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>Template role (Body/DynamicHeaders/StaticHeaders/Validation/SuccessBody/ErrorBody).</summary>
        public string Role { get; set; } = string.Empty;

        /// <summary>Storage name (the addressable identity for later editing).</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Whether this is the main template of its generator.</summary>
        public bool Main => this.Active;

        /// <summary>
        /// Main is a get-only alias of this property. Newtonsoft.Json writes both Main and Active,
        /// but when reading only Active has a setter, so Active is the member that carries the
        /// value back in.
        /// </summary>
        public bool Active { get; set; }

        /// <summary>The body; absent when withheld or undiscoverable.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Content { get; set; }

        /// <summary>Payload-dependent token signatures this body resolved through; absent when none.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public WorkflowDesignerMcpElidedValue[] ElidedValues { get; set; }

        /// <summary>Whether the body was withheld rather than merely unavailable.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? Withheld { get; set; }

        /// <summary>Whether the Content came from THIS server instance's current-session write (F1 honest
        /// "written this session" answer). Server-asserted only: absent on the corpus path and on the wire, whatever
        /// a client claimed — the declaring host preserves it independently of any revision check.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? WrittenThisSession { get; set; }
    }

    /// <summary>Activity configuration choice.</summary>
    [SuppressMessage("Sonar.CodeSmell", "S1104:Fields should not have public accessibility.", Justification = "Plain MCP bridge DTO matching the rest of this assembly.")]
    public sealed class WorkflowDesignerMcpWorkflowConfigurationChoice
    {

        /// <summary>Scalar activity setting updated by this choice.</summary>
        public string Setting { get; set; } = string.Empty;

        /// <summary>Stable supported choice identifier.</summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>Localized designer label.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Whether the reloaded descriptor reports this as selected.</summary>
        public bool Selected { get; set; }
    }

    /// <summary>Static activity collection item.</summary>
    [SuppressMessage("Sonar.CodeSmell", "S1104:Fields should not have public accessibility.", Justification = "Plain MCP bridge DTO matching the rest of this assembly.")]
    public sealed class WorkflowDesignerMcpWorkflowCollectionItem
    {

        /// <summary>Activity setting name.</summary>
        public string Setting { get; set; } = string.Empty;

        /// <summary>Stable item name.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Whether a persisted value currently exists.</summary>
        public bool Exists { get; set; }

        /// <summary>Whether this item supports a literal or binding value representation.</summary>
        public bool CanBind { get; set; }
    }

    /// <summary>Activity collection formatter selection.</summary>
    [SuppressMessage("Sonar.CodeSmell", "S1104:Fields should not have public accessibility.", Justification = "Plain MCP bridge DTO matching the rest of this assembly.")]
    public sealed class WorkflowDesignerMcpWorkflowCollectionFormatter
    {

        /// <summary>Formatter id.</summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>Activity setting name.</summary>
        public string Setting { get; set; } = string.Empty;

        /// <summary>Formatter name.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        /// <summary>Non-footer-key formatter parameter snapshot (footer flags like Json/Xml are discovered
        /// separately via the per-format footer-chain probe lists; OtherFormatter's dialog-only name/data-type/
        /// schema keys are carried here because no probe discovers them). Null when the pipeline entry had no
        /// non-footer keys; read-back/preserve only, never a generic write-intent field.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.Dictionary<string, string> Formatting { get; set; }
    }

    /// <summary>Http HTTP public workflow variable participation in inbound mapping.</summary>
    [SuppressMessage("Sonar.CodeSmell", "S1104:Fields should not have public accessibility.", Justification = "Plain MCP bridge DTO matching the rest of this assembly.")]
    public sealed class WorkflowDesignerMcpWorkflowInboundVariable
    {

        /// <summary>Activity setting owning this HTTP public variable.</summary>
        public string Setting { get; set; } = string.Empty;

        /// <summary>Variable name.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Sample value.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Sample { get; set; }

        /// <summary>Whether this variable independently initializes an outbound request.</summary>
        public bool Initialize { get; set; }
    }

    /// <summary>Workflow variable declaration.</summary>
    [SuppressMessage("Sonar.CodeSmell", "S1104:Fields should not have public accessibility.", Justification = "Plain MCP bridge DTO matching the rest of this assembly.")]
    public sealed class WorkflowDesignerMcpWorkflowVariable
    {

        /// <summary>The admitted workflow document source that declared the variable.</summary>
        public System.Guid ActivityId { get; set; }

        /// <summary>Workflow variable/context name.</summary>
        public string Name { get; set; } = string.Empty;
    }
}
