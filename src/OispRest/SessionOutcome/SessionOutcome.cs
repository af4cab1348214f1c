/*
 * Holds the result of a session as a mutable set of properties. Every string starts empty, every
 * id starts null and every flag starts false, except session_failure_type, which starts as the
 * name of SessionFailureType.NOT_SET.
 */
using System;

namespace OispRest.SessionOutcome
{
    public class SessionOutcome
    {
        public bool outcome_known { get; set; } = false;
        public bool success { get; set; } = false;
        public string failure_type { get; set; } = "";
        public string failure_description { get; set; } = "";
        public string advice { get; set; } = "";
        /// <summary>
        /// The enum is kept as its member name, the text that ToString returns, rather than as an
        /// enum value.
        /// </summary>
        public string session_failure_type { get; set; } = SessionFailureType.NOT_SET.ToString();
        public Int32? id_a { get; set; } = null;
        public Int32? id_b { get; set; } = null;
        public Int32? id_p { get; set; } = null;
        public Int32? id_agent { get; set; } = null;
        public string a_address { get; set; } = "";
        public string b_address { get; set; } = "";
        public string p_address { get; set; } = "";
        public string agent_address { get; set; } = "";
        public bool provisioning { get; set; } = false;
        public string ip_mc { get; set; } = "";
    }
}
