/*
 * Shapes a session report for System.Text.Json, with failure details in a nested Failure object.
 * Only success has a default; other members stay null, or zero for event_num, until set.
 */
using System.Text.Json.Serialization;

namespace OispRest.SessionOutcome
{
    public class SessionReport
    {
        public bool success { get; set; } = false;
        public string type { get; set; }
        public string timestamp { get; set; }
        public string host_address { get; set; }
        public string a_address { get; set; }
        public string b_address { get; set; }
        public string p_address { get; set; }
        public string agent_address { get; set; }
        public Failure failure { get; set; }

        public class Failure
        {
            public string flow { get; set; }

            /// <summary>
            /// The JSON key is event, which is a C# keyword, so the property has a different name.
            /// </summary>
            [JsonPropertyName("event")]
            public int event_num { get; set; }

            /// <summary>
            /// Written as type inside the failure object.
            /// </summary>
            [JsonPropertyName("type")]
            public string failure_type { get; set; }

            public string event_name { get; set; }
        }
    }
}
