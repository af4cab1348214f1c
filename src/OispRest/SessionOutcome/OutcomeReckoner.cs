/*
 * Classifies the result of one session into a single SessionOutcome, using the reports sent by up
 * to five participants: A, B, P, the MC and an agent. GetOutcome first merges the participants'
 * addresses. It then stops with success if A or B reports success. Otherwise it walks a fixed
 * order of failure checks; each one matches a report's failure_type string and copies a
 * description and advice from two static tables keyed by SessionFailureType. Most checks return on
 * their first match, so the order of the checks decides which failure is shown when several
 * reports carry one. The helpers share no state and write only into the outcome passed to them by
 * reference.
 */
using System.Collections.Generic;

namespace OispRest.SessionOutcome
{
    /// <summary>
    /// Has no instance fields, so one instance can serve any number of GetOutcome calls. The only
    /// shared data are the two static tables, and this class only reads them.
    /// </summary>
    public class OutcomeReckoner
    {
        /// <summary>
        /// Maps each failure type to the text stored in failure_description. Lookups use the
        /// indexer, which throws KeyNotFoundException for an absent key, so every failure type that
        /// a check resolves must have an entry here. A duplicate key in this initializer would
        /// throw when the type is first initialized, because a collection initializer calls Add for
        /// each entry.
        /// </summary>
        private static readonly Dictionary<SessionFailureType, string> error_strings = new Dictionary<SessionFailureType, string>()
        {
                        {SessionFailureType.P_ASD_FROM_A_DOES_NOT_MATCH, "On P hashes provided by A don't match the ones in the database"},
            {SessionFailureType.P_ASD_FROM_B_DOES_NOT_MATCH, "On P hashes provided by B don't match the ones from out previous interaction in settings exchange"},

            {SessionFailureType.A_CANNOT_CONNECT_TO_B, "A Could not connect to B. Check B is reachable from A and running oispd."},
            {SessionFailureType.A_CANNOT_CONNECT_TO_P, "A Could not connect to P. Check P is reachable from A and running oispd."},
            {SessionFailureType.COULD_NOT_FIND_A_PROXY, "B was not able to find a proxy."},
            {SessionFailureType.COULD_NOT_CONNECT_TO_AGENT, "Proxy could not connect to an Agent. Ensure are reachable from P and running oispd."},

            { SessionFailureType.A_ALREADY_IN_SESSION_WITH_B, "A was already provisioning / authenticating with B or acting as a proxy involving B."},
            { SessionFailureType.A_ALREADY_IN_SESSION_WITH_P, "A was already provisioning / authenticating with P or acting as a proxy involving P."},
            {SessionFailureType.B_ALREADY_IN_SESSION_WITH_A, "B was already provisioning / authenticating with A or acting as a proxy involving A."},
            {SessionFailureType.B_IN_ANOTHER_SESSION_WITH_P, "B was already provisioning / authenticating with P or acting as a proxy involving P."},
            { SessionFailureType.P_ALREADY_IN_SESSION_WITH_A, "P was already provisioning / authenticating with A or acting as a proxy involving A."},
            { SessionFailureType.P_ALREADY_IN_SESSION_WITH_B, "P was already provisioning / authenticating with B or acting as a proxy involving B."},
            {SessionFailureType.B_DOES_NOT_KNOW_A, "B does not know A and A has attempted to authenticate with it. Nodes must provision with each other first"},
            {SessionFailureType.A_PUBLIC_KEY_B_HASH_MISMATCH, "The hash of public key sent from B did not match what A had from the last interaction"},
            {SessionFailureType.A_BHASH_DID_NOT_MATCH, "The bhash sent from B did not match what A had from the last interaction. Possible intruder. Should be resolved on next provision"},
            {SessionFailureType.A_SALT_HASH_BACKEND_MISMATCH, "Salt hash sent from Agent does not match what we calculated. Possible intruder."},

            {SessionFailureType.MC_CHECK_SALT_HASH_A_FAILURE, "Salt Hash check on the MC failed for A. The identity of A could not be verified. Possible intruder."},
            {SessionFailureType.MC_A_IS_NOT_IN_THE_DB, "On the MC, A's dOISP address was not found in the database. A may not be provisioned."},
            {SessionFailureType.MC_B_IS_NOT_IN_THE_DB, "On the MC, B's dOISP address was not found in the database. B may not be provisioned."},
            {SessionFailureType.MC_P_IS_NOT_IN_THE_DB, "On the MC, P's dOISP address was not found in the database. P may not be provisioned."},
            {SessionFailureType.MC_COULD_NOT_CONNECT_TO_DB, "The MC failed to connect to the backend database. Check DB connectivity and credentials."},
            {SessionFailureType.MC_NO_KEYS_FOUND_FOR_AGENT, "The MC could not find keys for the agent trying to register. The agent may not be provisioned."},
            {SessionFailureType.MC_FAILED_TO_GET_SERIAL_REQ, "The MC failed to parse or receive a SerialNumberRequest. This may be a packet issue or software mismatch."},

            {SessionFailureType.B_COMMITMENT_CHECK_FOR_A_FAILED, "On B the Commitment Check With A has failed. Serious error. Possible Intruder."},
            {SessionFailureType.P_COMMITMENT_CHECK_FOR_A_FAILED,  "On P the Commitment Check With A has failed. Serious error. Possible Intruder."},
            {SessionFailureType.A_COMMITMENT_CHECK_FOR_B_FAILED,  "On A the Commitment Check With B has failed. Serious error. Possible Intruder."},
            {SessionFailureType.P_COMMITMENT_CHECK_FOR_B_FAILED,  "On P the Commitment Check With B has failed. Serious error. Possible Intruder."},
            {SessionFailureType.A_COMMITMENT_CHECK_FOR_P_FAILED,  "On A the Commitment Check With P has failed. Serious error. Possible Intruder."},
            {SessionFailureType.B_COMMITMENT_CHECK_FOR_P_FAILED,  "On B the Commitment Check With P has failed. Serious error. Possible Intruder."},
            {SessionFailureType.P_NOT_ALL_COMMITMENTS_ARE_THE_SAME,  "On P all commitment values are not the same. Serious error. Possible Intruder."},

            {SessionFailureType.P_A_CLOCK_SYNC, "On P clock sync with A failed. Check date time on P and A and that the latency is not too high."},
            {SessionFailureType.A_B_CLOCK_SYNC, "On A clock sync with A failed. Check date time on A and B and that latency is not too high."},
            {SessionFailureType.B_A_CLOCK_SYNC, "On B clock sync with A failed. Check date time on A and B and that latency is not too high."},
            {SessionFailureType.P_B_CLOCK_SYNC, "On P clock sync with B failed. Check date time on P and B and that latency is not too high."},
            {SessionFailureType.A_P_CLOCK_SYNC, "On A clock sync with P failed. Check date time on P and A and that latency is not too high."},
            {SessionFailureType.B_P_CLOCK_SYNC, "On B clock sync with P failed. Check date time on P and B and that latency is not too high."},

            {SessionFailureType.B_PUBLIC_KEY_A_HASH_MISMATCH, "The hash of public key sent from A did not match what B had from the last interaction" },
            {SessionFailureType.B_ASD_A_HASH_MISMATCH, "The hash of ASD sent from A did not match what B had from the last interaction." },
            {SessionFailureType.FAILED_TO_CONNECT_TO_MC, "Agent was unable to contact the MC. Ensure the MC is up and running." },
            {SessionFailureType.B_A_HASH_DID_NOT_MATCH, "Checking of A-Hash in Proxy Discover On B failed." },
            {SessionFailureType.P_ASD_A_HASH_DID_NOT_MATCH, "On the Proxy the ASD Hash of A did not match what we had from our last interaction. Provision Required."},
            {SessionFailureType.P_ASD_B_HASH_DID_NOT_MATCH, "On the Proxy the ASD Hash of B did not match what we had from our last interaction. Provision Required."},

            {SessionFailureType.P_B_IS_NOT_KNOWN, "On the Proxy B requested us to be a proxy but we don't know B." },
            {SessionFailureType.P_A_IS_NOT_KNOWN, "On the Proxy we don't know A." },
            {SessionFailureType.B_ACM_HASH_MISMATCH, "ACM sent from A to B did not match" },
            {SessionFailureType.A_NOT_READY_TO_HANDLE_PROVISION_REQUEST, "A could connect to B, but it did not process the provision request. It may not be ready to do so" },
            {SessionFailureType.B_ACM_HASH_NO_RESPONSE_FROM_A, "A attempted to authenticate and did not have a valid ACM for B."}

        };

        /// <summary>
        /// Maps failure types to the text stored in advice. It is read in the same statements and
        /// with the same keys as error_strings, so a failure type needs an entry in both tables
        /// before a check can use it. Many entries share one sentence; for example, every
        /// already-in-session type maps to the same transient-busy text. The advice alone therefore
        /// does not identify the failure, but session_failure_type does.
        /// </summary>
        private static readonly Dictionary<SessionFailureType, string> advice_strings = new Dictionary<SessionFailureType, string>()
        {
            {SessionFailureType.P_ASD_FROM_A_DOES_NOT_MATCH, "Check the output of oispd -s on the device and it's values in the database"},
            {SessionFailureType.P_ASD_FROM_B_DOES_NOT_MATCH, "Check the output of oispd -s on the device and it's values in the database"},

            {SessionFailureType.A_CANNOT_CONNECT_TO_B, "Check the node (B) is running and reachable from A"},
            {SessionFailureType.A_CANNOT_CONNECT_TO_P, "Check the node (P) is running and reachable from A"},
            {SessionFailureType.COULD_NOT_FIND_A_PROXY, "Transient error when the network is busy should resolve itself"},
            {SessionFailureType.COULD_NOT_CONNECT_TO_AGENT, "Confirm the agents are up and running and reachable from the node"},

            { SessionFailureType.A_ALREADY_IN_SESSION_WITH_B, "Transient error when the network is busy should resolve itself"},
            { SessionFailureType.A_ALREADY_IN_SESSION_WITH_P, "Transient error when the network is busy should resolve itself"},
            {SessionFailureType.B_ALREADY_IN_SESSION_WITH_A, "Transient error when the network is busy should resolve itself"},
            {SessionFailureType.B_IN_ANOTHER_SESSION_WITH_P, "Transient error when the network is busy should resolve itself"},
            { SessionFailureType.P_ALREADY_IN_SESSION_WITH_A, "Transient error when the network is busy should resolve itself"},
            { SessionFailureType.P_ALREADY_IN_SESSION_WITH_B, "Transient error when the network is busy should resolve itself"},
            {SessionFailureType.B_DOES_NOT_KNOW_A, "Transient error. B or A may have restarted and don't both have the same keys"},
            {SessionFailureType.A_PUBLIC_KEY_B_HASH_MISMATCH, "Transient error. B or A may have restarted and don't both have the same keys"},
            {SessionFailureType.A_BHASH_DID_NOT_MATCH, "Possible intruder. Should be resolved on next provision"},
            {SessionFailureType.A_SALT_HASH_BACKEND_MISMATCH, "Possible intruder."},

            {SessionFailureType.MC_CHECK_SALT_HASH_A_FAILURE, "Check the identity of A"},
            {SessionFailureType.MC_A_IS_NOT_IN_THE_DB, "A not found in the database."},
            {SessionFailureType.MC_B_IS_NOT_IN_THE_DB, "B not found in the database."},
            {SessionFailureType.MC_P_IS_NOT_IN_THE_DB, "P not found in the database."},
            {SessionFailureType.MC_COULD_NOT_CONNECT_TO_DB, "Check MC configuration, DB credentials, and that the DB is reachable and running."},
            {SessionFailureType.MC_NO_KEYS_FOUND_FOR_AGENT, "Restart the agent so it reregisters with the MC as MC had not keys for it."},

            { SessionFailureType.B_COMMITMENT_CHECK_FOR_A_FAILED, "Check the identity of A."},
            {SessionFailureType.P_COMMITMENT_CHECK_FOR_A_FAILED, "Check the identity of A."},
            {SessionFailureType.A_COMMITMENT_CHECK_FOR_B_FAILED, "Check the identity of B."},
            {SessionFailureType.P_COMMITMENT_CHECK_FOR_B_FAILED, "Check the identity of B"},
            {SessionFailureType.A_COMMITMENT_CHECK_FOR_P_FAILED, "Check the identity of P"},
            {SessionFailureType.B_COMMITMENT_CHECK_FOR_P_FAILED, "Check the identity of P"},
            {SessionFailureType.P_NOT_ALL_COMMITMENTS_ARE_THE_SAME, "Serious error. Possible Intruder."},

            {SessionFailureType.P_A_CLOCK_SYNC, "Check the clocks are corrects on all nodes involved"},
            {SessionFailureType.A_B_CLOCK_SYNC, "Check the clocks are corrects on all nodes involved"},
            {SessionFailureType.B_A_CLOCK_SYNC, "Check the clocks are corrects on all nodes involved"},
            {SessionFailureType.P_B_CLOCK_SYNC, "Check the clocks are corrects on all nodes involved"},
            {SessionFailureType.A_P_CLOCK_SYNC, "Check the clocks are corrects on all nodes involved"},
            {SessionFailureType.B_P_CLOCK_SYNC, "Check the clocks are corrects on all nodes involved"},


            {SessionFailureType.B_PUBLIC_KEY_A_HASH_MISMATCH, "Transient error. B or A may have restarted and don't both have the same keys" },
            {SessionFailureType.B_ASD_A_HASH_MISMATCH, "The hash of ASD sent from A did not match what B had from the last interaction." },
            {SessionFailureType.FAILED_TO_CONNECT_TO_MC, "Agent was unable to contact the MC. Ensure the MC is up and running." },
            {SessionFailureType.B_A_HASH_DID_NOT_MATCH, "Checking of A-Hash in Proxy Discover On B failed." },
            {SessionFailureType.P_ASD_A_HASH_DID_NOT_MATCH, "Provision Required."},
            {SessionFailureType.P_ASD_B_HASH_DID_NOT_MATCH, "Provision Required."},

            {SessionFailureType.P_B_IS_NOT_KNOWN, "Transient error. B may have restarted since the last interaction" },
            {SessionFailureType.P_A_IS_NOT_KNOWN, "Transient error. P may have restarted since the last interaction" },
            {SessionFailureType.B_ACM_HASH_MISMATCH, "Transient error. B may have restarted since the last interaction" },
            {SessionFailureType.A_NOT_READY_TO_HANDLE_PROVISION_REQUEST, "Transient error. Should resolve in future attempts" },
            {SessionFailureType.B_ACM_HASH_NO_RESPONSE_FROM_A, "Transient error. Should resolve in future attempts"}
        };

        /// <summary>
        /// Fills the outcome's address fields from whichever reports are present; any report may be
        /// null. A report's own host_address is taken as the address of that node and overwrites
        /// any earlier value. Addresses a report gives for its peers only fill fields that are
        /// still null or empty, except in A's report, which is read first and sets them directly.
        /// Reports are read in the order A, B, P, MC, agent, so among peer-supplied values the
        /// earliest one wins. Example: if A names B as X and B's host_address is Y, b_address ends
        /// as Y.
        /// </summary>
        private void SetIpAddresses(ref SessionOutcome outcome, SessionReport a, SessionReport b, SessionReport p, SessionReport mc, SessionReport agent)
        {
            
            // An empty or null string in any report never overwrites a value, so a blank field
            // leaves whatever was set earlier in place.
            if (a != null)
            {
                // A's own address is written first. Later reports only fill a_address when it is
                // still empty, so they never replace this value.
                if (!string.IsNullOrEmpty(a.host_address)) outcome.a_address = a.host_address;
                // The b_address and p_address set here are provisional: B's and P's own
                // host_address overwrite them below.
                if (!string.IsNullOrEmpty(a.b_address)) outcome.b_address = a.b_address;
                if (!string.IsNullOrEmpty(a.p_address)) outcome.p_address = a.p_address;
            }

            // Example of the fill rule: if A is null and both B and P name A, B's value is kept,
            // because P only fills a_address when it is still empty.
            if (b != null)
            {
                // B's own address overrides whatever A reported for it.
                if (!string.IsNullOrEmpty(b.host_address)) outcome.b_address = b.host_address;
                // Fills A's address only when A gave no host_address, so A's own value keeps
                // priority over B's view of it.
                if (string.IsNullOrEmpty(outcome.a_address) && !string.IsNullOrEmpty(b.a_address)) outcome.a_address = b.a_address;
                if (string.IsNullOrEmpty(outcome.p_address) && !string.IsNullOrEmpty(b.p_address)) outcome.p_address = b.p_address;
            }

            // P's report is third, so its peer values lose to anything A or B already supplied.
            if (p != null)
            {
                // P's own address overrides the values A and B reported for it.
                if (!string.IsNullOrEmpty(p.host_address)) outcome.p_address = p.host_address;
                if (string.IsNullOrEmpty(outcome.a_address) && !string.IsNullOrEmpty(p.a_address)) outcome.a_address = p.a_address;
                if (string.IsNullOrEmpty(outcome.b_address) && !string.IsNullOrEmpty(p.b_address)) outcome.b_address = p.b_address;
                // agent_address is filled here and from the MC only when it is empty. The agent's
                // own host_address still overwrites it below.
                if (string.IsNullOrEmpty(outcome.agent_address) && !string.IsNullOrEmpty(p.agent_address)) outcome.agent_address = p.agent_address;
            }
            
            // The MC report supplies only the MC's own address, A's address and the agent's
            // address. B and P are never filled from it.
            if (mc != null)
            {
                // ip_mc is set only here, from the MC's own host_address; no other report supplies
                // the MC address.
                if (!string.IsNullOrEmpty(mc.host_address)) outcome.ip_mc = mc.host_address;
                if (string.IsNullOrEmpty(outcome.a_address) && !string.IsNullOrEmpty(mc.a_address)) outcome.a_address = mc.a_address;
                if (string.IsNullOrEmpty(outcome.agent_address) && !string.IsNullOrEmpty(mc.agent_address)) outcome.agent_address = mc.agent_address;
            }

            // The agent report is last. Its own address is final, while its values for A and P
            // only fill gaps.
            if (agent != null)
            {
                // Overwrites any agent address previously taken from P or the MC.
                if (!string.IsNullOrEmpty(agent.host_address)) outcome.agent_address = agent.host_address;
                if (string.IsNullOrEmpty(outcome.a_address) && !string.IsNullOrEmpty(agent.a_address)) outcome.a_address = agent.a_address;
                if (string.IsNullOrEmpty(outcome.p_address) && !string.IsNullOrEmpty(agent.p_address)) outcome.p_address = agent.p_address;
            }


        }

        /// <summary>
        /// Matches failures where a node refused the session because it was already busy with one
        /// of the others, plus B reporting that A had no valid ACM for it. Unlike most checks, it
        /// does not return on the first match. A's, then B's, then P's report are each examined,
        /// and a later match overwrites the description, advice and type written by an earlier one.
        /// Returns true if any report matched, after which GetOutcome returns.
        /// </summary>
        private bool CheckForAlreadyInSession(ref SessionOutcome outcome, SessionReport a, SessionReport b, SessionReport p)
        {
            // Records whether any report matched. The flag is set rather than returned at once so
            // that the later reports are still examined and can overwrite an earlier match.
            bool didFindError = false;
            // A null report, or one with no failure, is skipped. failure_type is compared with ==,
            // which is ordinal and case-sensitive, so a null failure_type simply fails to match.
            if (a != null && a.failure != null)
            {
                if (a.failure.failure_type == "A_ALREADY_IN_SESSION_WITH_B")
                {
                    outcome.failure_description = error_strings[SessionFailureType.A_ALREADY_IN_SESSION_WITH_B];
                    outcome.advice = advice_strings[SessionFailureType.A_ALREADY_IN_SESSION_WITH_B];
                    // The stored type is the enum member's name. In this helper it equals the
                    // string the node reported.
                    outcome.session_failure_type = SessionFailureType.A_ALREADY_IN_SESSION_WITH_B.ToString();
                    outcome.outcome_known = true;
                    didFindError = true;
                }
                else if (a.failure.failure_type == "A_ALREADY_IN_SESSION_WITH_P")
                {
                    outcome.failure_description = error_strings[SessionFailureType.A_ALREADY_IN_SESSION_WITH_P];
                    outcome.advice = advice_strings[SessionFailureType.A_ALREADY_IN_SESSION_WITH_P];
                    outcome.session_failure_type = SessionFailureType.A_ALREADY_IN_SESSION_WITH_P.ToString();
                    outcome.outcome_known = true;
                    didFindError = true;
                }
            }

            // B's failure is examined even if A's matched, and a match here replaces A's entry in
            // the outcome.
            if (b != null && b.failure != null)
            {
                if (b.failure.failure_type == "B_ALREADY_IN_SESSION_WITH_A")
                {
                    outcome.failure_description = error_strings[SessionFailureType.B_ALREADY_IN_SESSION_WITH_A];
                    outcome.advice = advice_strings[SessionFailureType.B_ALREADY_IN_SESSION_WITH_A];
                    outcome.session_failure_type = SessionFailureType.B_ALREADY_IN_SESSION_WITH_A.ToString();
                    outcome.outcome_known = true;
                    didFindError = true;
                }
                else if (b.failure.failure_type == "B_IN_ANOTHER_SESSION_WITH_P")
                {
                    outcome.failure_description = error_strings[SessionFailureType.B_IN_ANOTHER_SESSION_WITH_P];
                    outcome.advice = advice_strings[SessionFailureType.B_IN_ANOTHER_SESSION_WITH_P];
                    outcome.session_failure_type = SessionFailureType.B_IN_ANOTHER_SESSION_WITH_P.ToString();
                    outcome.outcome_known = true;
                    didFindError = true;
                }
                else if (b.failure.failure_type == "B_ACM_HASH_NO_RESPONSE_FROM_A")
                {
                    // B_ACM_HASH_NO_RESPONSE_FROM_A is not a busy-node case. Because it is handled
                    // in this helper, it is classified before every other failure check in
                    // GetOutcome, ahead of connect errors and MC failures.
                    outcome.failure_description = error_strings[SessionFailureType.B_ACM_HASH_NO_RESPONSE_FROM_A];
                    outcome.advice = advice_strings[SessionFailureType.B_ACM_HASH_NO_RESPONSE_FROM_A];
                    outcome.session_failure_type = SessionFailureType.B_ACM_HASH_NO_RESPONSE_FROM_A.ToString();
                    outcome.outcome_known = true;
                    didFindError = true;
                }
            }

            // P is examined last, so P's match is what the outcome shows when several reports
            // matched. Example: A reports A_ALREADY_IN_SESSION_WITH_P and P reports
            // P_ALREADY_IN_SESSION_WITH_A; the outcome type ends as P_ALREADY_IN_SESSION_WITH_A.
            if (p != null && p.failure != null)
            {
                if (p.failure.failure_type == "P_ALREADY_IN_SESSION_WITH_A")
                {
                    outcome.failure_description = error_strings[SessionFailureType.P_ALREADY_IN_SESSION_WITH_A];
                    outcome.advice = advice_strings[SessionFailureType.P_ALREADY_IN_SESSION_WITH_A];
                    outcome.session_failure_type = SessionFailureType.P_ALREADY_IN_SESSION_WITH_A.ToString();
                    outcome.outcome_known = true;
                    didFindError = true;
                }
                else if (p.failure.failure_type == "P_ALREADY_IN_SESSION_WITH_B")
                {
                    outcome.failure_description = error_strings[SessionFailureType.P_ALREADY_IN_SESSION_WITH_B];
                    outcome.advice = advice_strings[SessionFailureType.P_ALREADY_IN_SESSION_WITH_B];
                    outcome.session_failure_type = SessionFailureType.P_ALREADY_IN_SESSION_WITH_B.ToString();
                    outcome.outcome_known = true;
                    didFindError = true;
                }
            }

            // True makes GetOutcome return at once. False means nothing in the outcome was
            // touched.
            return didFindError;
        }

        /// <summary>
        /// Matches clock synchronisation failures that A, B or P report about one of the other two.
        /// Like CheckForAlreadyInSession, it examines all three reports without returning early, so
        /// with matches on several nodes the last one in the order A, B, P sets the outcome.
        /// Example: A reporting A_B_CLOCK_SYNC and B reporting B_A_CLOCK_SYNC gives B_A_CLOCK_SYNC.
        /// GetOutcome runs it only after the busy-node, connect, MC, A-side and proxy-discovery
        /// checks found nothing.
        /// </summary>
        private bool CheckForClockSyncFailures(ref SessionOutcome outcome, SessionReport a, SessionReport b, SessionReport p)
        {
            // Kept as a flag for the same reason as in CheckForAlreadyInSession: so that B and P
            // can still overwrite a match from A.
            bool didFindError = false;
            if (a != null && a.failure != null)
            {
                if (a.failure.failure_type == "A_B_CLOCK_SYNC")
                {
                    outcome.failure_description = error_strings[SessionFailureType.A_B_CLOCK_SYNC];
                    outcome.advice = advice_strings[SessionFailureType.A_B_CLOCK_SYNC];
                    outcome.session_failure_type = SessionFailureType.A_B_CLOCK_SYNC.ToString();
                    outcome.outcome_known = true;
                    didFindError = true;
                }
                else if (a.failure.failure_type == "A_P_CLOCK_SYNC")
                {
                    outcome.failure_description = error_strings[SessionFailureType.A_P_CLOCK_SYNC];
                    outcome.advice = advice_strings[SessionFailureType.A_P_CLOCK_SYNC];
                    outcome.session_failure_type = SessionFailureType.A_P_CLOCK_SYNC.ToString();
                    outcome.outcome_known = true;
                    didFindError = true;
                }
            }
            // A match from B overwrites a match from A.
            if (b != null && b.failure != null)
            {
                if (b.failure.failure_type == "B_A_CLOCK_SYNC")
                {
                    outcome.failure_description = error_strings[SessionFailureType.B_A_CLOCK_SYNC];
                    outcome.advice = advice_strings[SessionFailureType.B_A_CLOCK_SYNC];
                    outcome.session_failure_type = SessionFailureType.B_A_CLOCK_SYNC.ToString();
                    outcome.outcome_known = true;
                    didFindError = true;
                }
                else if (b.failure.failure_type == "B_P_CLOCK_SYNC")
                {
                    outcome.failure_description = error_strings[SessionFailureType.B_P_CLOCK_SYNC];
                    outcome.advice = advice_strings[SessionFailureType.B_P_CLOCK_SYNC];
                    outcome.session_failure_type = SessionFailureType.B_P_CLOCK_SYNC.ToString();
                    outcome.outcome_known = true;
                    didFindError = true;
                }
            }
            // P is examined last, so its match overrides any match from A or B.
            if (p != null && p.failure != null)
            {
                if (p.failure.failure_type == "P_A_CLOCK_SYNC")
                {
                    outcome.failure_description = error_strings[SessionFailureType.P_A_CLOCK_SYNC];
                    outcome.advice = advice_strings[SessionFailureType.P_A_CLOCK_SYNC];
                    outcome.session_failure_type = SessionFailureType.P_A_CLOCK_SYNC.ToString();
                    outcome.outcome_known = true;
                    didFindError = true;
                }
                // This is a plain if rather than an else if. Since one failure_type cannot equal
                // both strings, at most one of the two P blocks runs.
                if (p.failure.failure_type == "P_B_CLOCK_SYNC")
                {
                    outcome.failure_description = error_strings[SessionFailureType.P_B_CLOCK_SYNC];
                    outcome.advice = advice_strings[SessionFailureType.P_B_CLOCK_SYNC];
                    outcome.session_failure_type = SessionFailureType.P_B_CLOCK_SYNC.ToString();
                    outcome.outcome_known = true;
                    didFindError = true;
                }
            }

            // True makes GetOutcome return. False leaves the outcome exactly as it was passed in.
            return didFindError;
        }

        /// <summary>
        /// Matches failures where one party could not reach another: A to B or P, P to the agent,
        /// and the agent to the MC. Unlike the two helpers above, it returns on the first match.
        /// A's connect failure therefore wins over P's, and P's wins over the agent's. Several of
        /// the reported strings differ from the enum names written to the outcome, as each branch
        /// shows.
        /// </summary>
        private bool CheckForUnableToConnectErrors(ref SessionOutcome outcome, SessionReport a,SessionReport b,SessionReport p, SessionReport mc, SessionReport agent)
        {
            if (a != null && a.failure != null)
            {
                // A reports FAILED_TO_CONNECT_TO_B, but the outcome carries A_CANNOT_CONNECT_TO_B,
                // because session_failure_type takes the enum name rather than the reported
                // string.
                if (a.failure.failure_type == "FAILED_TO_CONNECT_TO_B")
                {
                    outcome.failure_description = error_strings[SessionFailureType.A_CANNOT_CONNECT_TO_B];
                    outcome.advice = advice_strings[SessionFailureType.A_CANNOT_CONNECT_TO_B];
                    outcome.session_failure_type = SessionFailureType.A_CANNOT_CONNECT_TO_B.ToString();
                    outcome.outcome_known = true;
                    return true;
                }
                else if (a.failure.failure_type == "FAILED_TO_CONNECT_TO_P")
                {
                    // The same renaming applies to P: FAILED_TO_CONNECT_TO_P from A becomes
                    // A_CANNOT_CONNECT_TO_P.
                    outcome.failure_description = error_strings[SessionFailureType.A_CANNOT_CONNECT_TO_P];
                    outcome.advice = advice_strings[SessionFailureType.A_CANNOT_CONNECT_TO_P];
                    outcome.session_failure_type = SessionFailureType.A_CANNOT_CONNECT_TO_P.ToString();
                    outcome.outcome_known = true;
                    return true;
                }
            }
            
            // P reports P_COULD_NOT_CONNECT_TO_AGENT, which is classified as the node-neutral
            // COULD_NOT_CONNECT_TO_AGENT. It is reached only when A reported no connect failure.
            if (p != null && p.failure != null  && p.failure.failure_type == "P_COULD_NOT_CONNECT_TO_AGENT")
            {
                outcome.failure_description = error_strings[SessionFailureType.COULD_NOT_CONNECT_TO_AGENT];
                outcome.advice = advice_strings[SessionFailureType.COULD_NOT_CONNECT_TO_AGENT];
                outcome.session_failure_type = SessionFailureType.COULD_NOT_CONNECT_TO_AGENT.ToString();
                outcome.outcome_known = true;
                return true;
            }

            // The agent's string is the same as the enum member name. It is checked only when
            // neither A nor P reported a connect failure.
            if (agent != null && agent.failure != null && agent.failure.failure_type == "FAILED_TO_CONNECT_TO_MC")
            {
                outcome.failure_description = error_strings[SessionFailureType.FAILED_TO_CONNECT_TO_MC];
                outcome.advice = advice_strings[SessionFailureType.FAILED_TO_CONNECT_TO_MC];
                outcome.session_failure_type = SessionFailureType.FAILED_TO_CONNECT_TO_MC.ToString();
                outcome.outcome_known = true;
                return true;
            }


            // No connect failure was found, and nothing in the outcome was written.
            return false;
        }

        /// <summary>
        /// Builds the outcome for one session from five reports, any of which may be null. The
        /// steps run in a fixed order: addresses, the A-or-B requirement, success, provisioning
        /// detection, and then failure checks in a set precedence where a matching check returns at
        /// once. When nothing matches, the outcome carries addresses and possibly the provisioning
        /// flag, but no failure description, advice or type, and outcome_known is not set to true.
        /// An unclassified failure is therefore told apart by outcome_known, not by a missing
        /// description.
        /// </summary>
        public SessionOutcome GetOutcome(SessionReport a, SessionReport b, SessionReport p,SessionReport mc,SessionReport agent)
        {
            // A fresh outcome is created per call, so nothing carries over from an earlier
            // session.
            SessionOutcome outcome = new SessionOutcome();
            // Runs before the A-or-B check, so addresses are filled even when the outcome cannot
            // be decided.
            SetIpAddresses(ref outcome, a, b, p, mc,agent);

            // Only A's or B's report can settle the session. With reports only from P, the MC or
            // the agent, outcome_known is not set and this message is the only description.
            if (a == null && b == null)
            {
                outcome.failure_description = "Need report from A or B to know outcome";
                return outcome;
            }

            // Success from A or B ends the call before any failure check, so a failure in another
            // report, such as P's or the MC's, is ignored once either end reports success. The
            // provisioning flag is not set on this path, because its detection comes later.
            if (a != null && a.success)
            {
                outcome.outcome_known = true;
                outcome.success = true;
                return outcome;
            }
            // B's success is enough even when A's report is missing or shows no success.
            if (b != null && b.success)
            {
                outcome.outcome_known = true;
                outcome.success = true;
                return outcome;
            }

            // Decides whether this was a provisioning session. The flag is stored on the outcome
            // and also kept locally to gate the provisioning-only P checks further down.
            bool isProvisioning = false;
            if (a != null)
            {
                // Either of A's two provisioning report types counts. Any other type string,
                // including null, leaves the flag false.
                if (a.type == "PROVISION" ||
                    a.type == "INITIAL_PROVISION")
                {
                    isProvisioning = true;
                    outcome.provisioning = true;
                }
            }
            if (b != null)
            {
                // B marks its side of a provisioning with HANDLED_PROVISION_B. Either end alone is
                // enough to set the flag.
                if (b.type == "HANDLED_PROVISION_B")
                {
                    isProvisioning = true;
                    outcome.provisioning = true;
                }
            }

            // Checked first, so a busy-node refusal, or B's missing-ACM report, outranks every
            // failure below even when another report also carries one.
            if (CheckForAlreadyInSession(ref outcome, a, b, p))
            {
                return outcome;
            }

            // Second in precedence. A connect failure on A is reported even when the MC or B also
            // reported a problem.
            if(CheckForUnableToConnectErrors(ref outcome, a, b, p, mc,agent))
            {
                return outcome;
            }

            // MC failures about unprovisioned nodes, database access or missing agent keys. They
            // are examined only after the busy-node and connect checks found nothing, and the
            // first matching string returns.
            if (mc != null && mc.failure != null)
            {
                // The MC's strings equal the enum names, so the stored type is the same text the
                // MC reported.
                if (mc.failure.failure_type == "MC_A_IS_NOT_IN_THE_DB")
                {
                    outcome.failure_description = error_strings[SessionFailureType.MC_A_IS_NOT_IN_THE_DB];
                    outcome.advice = advice_strings[SessionFailureType.MC_A_IS_NOT_IN_THE_DB];
                    outcome.session_failure_type = SessionFailureType.MC_A_IS_NOT_IN_THE_DB.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
                else if (mc.failure.failure_type == "MC_B_IS_NOT_IN_THE_DB")
                {
                    outcome.failure_description = error_strings[SessionFailureType.MC_B_IS_NOT_IN_THE_DB];
                    outcome.advice = advice_strings[SessionFailureType.MC_B_IS_NOT_IN_THE_DB];
                    outcome.session_failure_type = SessionFailureType.MC_B_IS_NOT_IN_THE_DB.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
                else if (mc.failure.failure_type == "MC_P_IS_NOT_IN_THE_DB")
                {
                    outcome.failure_description = error_strings[SessionFailureType.MC_P_IS_NOT_IN_THE_DB];
                    outcome.advice = advice_strings[SessionFailureType.MC_P_IS_NOT_IN_THE_DB];
                    outcome.session_failure_type = SessionFailureType.MC_P_IS_NOT_IN_THE_DB.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
                else if (mc.failure.failure_type == "MC_COULD_NOT_CONNECT_TO_DB")
                {
                    outcome.failure_description = error_strings[SessionFailureType.MC_COULD_NOT_CONNECT_TO_DB];
                    outcome.advice = advice_strings[SessionFailureType.MC_COULD_NOT_CONNECT_TO_DB];
                    outcome.session_failure_type = SessionFailureType.MC_COULD_NOT_CONNECT_TO_DB.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
                else if (mc.failure.failure_type == "MC_NO_KEYS_FOUND_FOR_AGENT")
                {
                    outcome.failure_description = error_strings[SessionFailureType.MC_NO_KEYS_FOUND_FOR_AGENT];
                    outcome.advice = advice_strings[SessionFailureType.MC_NO_KEYS_FOUND_FOR_AGENT];
                    outcome.session_failure_type = SessionFailureType.MC_NO_KEYS_FOUND_FOR_AGENT.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
            }

            // A-side verification failures. They are checked before proxy discovery, clock sync,
            // and B's and P's verification failures, and the first matching string returns.
            if (a != null && a.failure != null)
            {
                if (a.failure.failure_type == "A_PUBLIC_KEY_B_HASH_MISMATCH")
                {
                    outcome.failure_description = error_strings[SessionFailureType.A_PUBLIC_KEY_B_HASH_MISMATCH];
                    outcome.advice = advice_strings[SessionFailureType.A_PUBLIC_KEY_B_HASH_MISMATCH];
                    outcome.session_failure_type = SessionFailureType.A_PUBLIC_KEY_B_HASH_MISMATCH.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
                else if (a.failure.failure_type == "A_BHASH_DID_NOT_MATCH")
                {
                    outcome.failure_description = error_strings[SessionFailureType.A_BHASH_DID_NOT_MATCH];
                    outcome.advice = advice_strings[SessionFailureType.A_BHASH_DID_NOT_MATCH];
                    outcome.session_failure_type = SessionFailureType.A_BHASH_DID_NOT_MATCH.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
                else if (a.failure.failure_type == "A_SALT_HASH_BACKEND_MISMATCH")
                {
                    outcome.failure_description = error_strings[SessionFailureType.A_SALT_HASH_BACKEND_MISMATCH];
                    outcome.advice = advice_strings[SessionFailureType.A_SALT_HASH_BACKEND_MISMATCH];
                    outcome.session_failure_type = SessionFailureType.A_SALT_HASH_BACKEND_MISMATCH.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
                else if (a.failure.failure_type == "A_COMMITMENT_CHECK_FOR_B_FAILED")
                {
                    outcome.failure_description = error_strings[SessionFailureType.A_COMMITMENT_CHECK_FOR_B_FAILED];
                    outcome.advice = advice_strings[SessionFailureType.A_COMMITMENT_CHECK_FOR_B_FAILED];
                    outcome.session_failure_type = SessionFailureType.A_COMMITMENT_CHECK_FOR_B_FAILED.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
                else if (a.failure.failure_type == "A_COMMITMENT_CHECK_FOR_P_FAILED")
                {
                    outcome.failure_description = error_strings[SessionFailureType.A_COMMITMENT_CHECK_FOR_P_FAILED];
                    outcome.advice = advice_strings[SessionFailureType.A_COMMITMENT_CHECK_FOR_P_FAILED];
                    outcome.session_failure_type = SessionFailureType.A_COMMITMENT_CHECK_FOR_P_FAILED.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
                else if (a.failure.failure_type == "NOT_READY_TO_HANDLE_PROVISION_REQUEST")
                {
                    // A reports NOT_READY_TO_HANDLE_PROVISION_REQUEST without the A_ prefix, and
                    // the outcome carries A_NOT_READY_TO_HANDLE_PROVISION_REQUEST.
                    outcome.failure_description = error_strings[SessionFailureType.A_NOT_READY_TO_HANDLE_PROVISION_REQUEST];
                    outcome.advice = advice_strings[SessionFailureType.A_NOT_READY_TO_HANDLE_PROVISION_REQUEST];
                    outcome.session_failure_type = SessionFailureType.A_NOT_READY_TO_HANDLE_PROVISION_REQUEST.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
            }

            // B's proxy-discovery failure, reported as COULD_NOT_FIND_PROXY_ON_B, counts only when
            // there is no P report. If P did report, this string is not classified here, and the
            // call goes on to the clock-sync and later checks.
            if (b != null && p == null && b.failure != null && b.failure.failure_type == "COULD_NOT_FIND_PROXY_ON_B")
            {
                outcome.failure_description = error_strings[SessionFailureType.COULD_NOT_FIND_A_PROXY];
                outcome.advice = advice_strings[SessionFailureType.COULD_NOT_FIND_A_PROXY];
                outcome.session_failure_type = SessionFailureType.COULD_NOT_FIND_A_PROXY.ToString();
                outcome.outcome_known = true;
                return outcome;
            } 

            // Clock-sync failures rank below A's verification failures and proxy discovery but
            // above B's and P's verification failures.
            if(CheckForClockSyncFailures(ref outcome,a,b,p))
            {
                return outcome;
            }


            // B-side verification failures. The first matching string returns.
            if (b != null && b.failure != null)
            {
                // B reports B_DOES_NOT_KNOW_A_IN_AUTH, which is stored as B_DOES_NOT_KNOW_A.
                if (b.failure.failure_type == "B_DOES_NOT_KNOW_A_IN_AUTH")
                {
                    outcome.failure_description = error_strings[SessionFailureType.B_DOES_NOT_KNOW_A];
                    outcome.advice = advice_strings[SessionFailureType.B_DOES_NOT_KNOW_A];
                    outcome.session_failure_type = SessionFailureType.B_DOES_NOT_KNOW_A.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
                else if (b.failure.failure_type == "B_COMMITMENT_CHECK_FOR_A_FAILED")
                {
                    outcome.failure_description = error_strings[SessionFailureType.B_COMMITMENT_CHECK_FOR_A_FAILED];
                    outcome.advice = advice_strings[SessionFailureType.B_COMMITMENT_CHECK_FOR_A_FAILED];
                    outcome.session_failure_type = SessionFailureType.B_COMMITMENT_CHECK_FOR_A_FAILED.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
                else if (b.failure.failure_type == "B_COMMITMENT_CHECK_FOR_P_FAILED")
                {
                    outcome.failure_description = error_strings[SessionFailureType.B_COMMITMENT_CHECK_FOR_P_FAILED];
                    outcome.advice = advice_strings[SessionFailureType.B_COMMITMENT_CHECK_FOR_P_FAILED];
                    outcome.session_failure_type = SessionFailureType.B_COMMITMENT_CHECK_FOR_P_FAILED.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
                else if (b.failure.failure_type == "B_PUBLIC_KEY_A_HASH_MISMATCH" )
                {
                    outcome.failure_description = error_strings[SessionFailureType.B_PUBLIC_KEY_A_HASH_MISMATCH];
                    outcome.advice = advice_strings[SessionFailureType.B_PUBLIC_KEY_A_HASH_MISMATCH];
                    outcome.session_failure_type = SessionFailureType.B_PUBLIC_KEY_A_HASH_MISMATCH.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
                else if (b.failure.failure_type == "B_ASD_A_HASH_MISMATCH")
                {
                    outcome.failure_description = error_strings[SessionFailureType.B_ASD_A_HASH_MISMATCH];
                    outcome.advice = advice_strings[SessionFailureType.B_ASD_A_HASH_MISMATCH];
                    outcome.session_failure_type = SessionFailureType.B_ASD_A_HASH_MISMATCH.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
                else if (b.failure.failure_type == "B_A_HASH_DID_NOT_MATCH")
                {
                    outcome.failure_description = error_strings[SessionFailureType.B_A_HASH_DID_NOT_MATCH];
                    outcome.advice = advice_strings[SessionFailureType.B_A_HASH_DID_NOT_MATCH];
                    outcome.session_failure_type = SessionFailureType.B_A_HASH_DID_NOT_MATCH.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
                else if (b.failure.failure_type == "B_ACM_HASH_MISMATCH")
                {
                    outcome.failure_description = error_strings[SessionFailureType.B_ACM_HASH_MISMATCH];
                    outcome.advice = advice_strings[SessionFailureType.B_ACM_HASH_MISMATCH];
                    outcome.session_failure_type = SessionFailureType.B_ACM_HASH_MISMATCH.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
            }

            // These three P failures are classified only during provisioning, as detected from A's
            // or B's report type. In any other session the same strings match nothing here or
            // below, so the outcome falls through unclassified.
            if (isProvisioning && p != null && p.failure != null)
            {
                if (p.failure.failure_type == "P_ASD_FROM_A_DOES_NOT_MATCH")
                {
                    // P_ASD_FROM_A_DOES_NOT_MATCH keeps its reported name in session_failure_type.
                    outcome.failure_description = error_strings[SessionFailureType.P_ASD_FROM_A_DOES_NOT_MATCH];
                    outcome.advice = advice_strings[SessionFailureType.P_ASD_FROM_A_DOES_NOT_MATCH];
                    outcome.session_failure_type = SessionFailureType.P_ASD_FROM_A_DOES_NOT_MATCH.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }

                else if (p.failure.failure_type == "P_ASD_FROM_B_DOES_NOT_MATCH")
                {
                    outcome.failure_description = error_strings[SessionFailureType.P_ASD_FROM_B_DOES_NOT_MATCH];
                    outcome.advice = advice_strings[SessionFailureType.P_ASD_FROM_B_DOES_NOT_MATCH];
                    outcome.session_failure_type = SessionFailureType.P_ASD_FROM_B_DOES_NOT_MATCH.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
                else if (p.failure.failure_type == "P_COMMITMENT_CHECK_FOR_A_FAILED")
                {
                    outcome.failure_description = error_strings[SessionFailureType.P_COMMITMENT_CHECK_FOR_A_FAILED];
                    outcome.advice = advice_strings[SessionFailureType.P_COMMITMENT_CHECK_FOR_A_FAILED];
                    outcome.session_failure_type = SessionFailureType.P_COMMITMENT_CHECK_FOR_A_FAILED.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }

            }

            // P failures that are classified whatever the session type. This is the last failure
            // check, so these lose to every earlier match.
            if (p != null && p.failure != null)
            {
                if (p.failure.failure_type == "P_COMMITMENT_CHECK_FOR_B_FAILED")
                {
                    outcome.failure_description = error_strings[SessionFailureType.P_COMMITMENT_CHECK_FOR_B_FAILED];
                    outcome.advice = advice_strings[SessionFailureType.P_COMMITMENT_CHECK_FOR_B_FAILED];
                    outcome.session_failure_type = SessionFailureType.P_COMMITMENT_CHECK_FOR_B_FAILED.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
                else if (p.failure.failure_type =="P_NOT_ALL_COMMITMENTS_ARE_THE_SAME")
                {
                    outcome.failure_description = error_strings[SessionFailureType.P_NOT_ALL_COMMITMENTS_ARE_THE_SAME];
                    outcome.advice = advice_strings[SessionFailureType.P_NOT_ALL_COMMITMENTS_ARE_THE_SAME];
                    outcome.session_failure_type = SessionFailureType.P_NOT_ALL_COMMITMENTS_ARE_THE_SAME.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
                else if (p.failure.failure_type == "P_ASD_A_HASH_DID_NOT_MATCH")
                {
                    outcome.failure_description = error_strings[SessionFailureType.P_ASD_A_HASH_DID_NOT_MATCH];
                    outcome.advice = advice_strings[SessionFailureType.P_ASD_A_HASH_DID_NOT_MATCH];
                    outcome.session_failure_type = SessionFailureType.P_ASD_A_HASH_DID_NOT_MATCH.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
                else if (p.failure.failure_type == "P_ASD_B_HASH_DID_NOT_MATCH")
                {
                    outcome.failure_description = error_strings[SessionFailureType.P_ASD_B_HASH_DID_NOT_MATCH];
                    outcome.advice = advice_strings[SessionFailureType.P_ASD_B_HASH_DID_NOT_MATCH];
                    outcome.session_failure_type = SessionFailureType.P_ASD_B_HASH_DID_NOT_MATCH.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
                else if (p.failure.failure_type == "P_B_IS_NOT_KNOWN" )
                {
                    outcome.failure_description = error_strings[SessionFailureType.P_B_IS_NOT_KNOWN];
                    outcome.advice = advice_strings[SessionFailureType.P_B_IS_NOT_KNOWN];
                    outcome.session_failure_type = SessionFailureType.P_B_IS_NOT_KNOWN.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
                else if (p.failure.failure_type == "P_A_IS_NOT_KNOWN")
                {
                    outcome.failure_description = error_strings[SessionFailureType.P_A_IS_NOT_KNOWN];
                    outcome.advice = advice_strings[SessionFailureType.P_A_IS_NOT_KNOWN];
                    outcome.session_failure_type = SessionFailureType.P_A_IS_NOT_KNOWN.ToString();
                    outcome.outcome_known = true;
                    return outcome;
                }
            }

            // Reached when no check matched. The outcome carries addresses and possibly the
            // provisioning flag, but no failure description, advice or type, and outcome_known is
            // not set here.
            return outcome;

        }

    }
}
