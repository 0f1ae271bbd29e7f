using System.Net.Http.Json;
using System.Text.Json;

namespace TalneTec.Core;

public enum EntitlementAccessState { TrialActive, ProActive, PromaxActive, ExpiredOrNone, UnverifiedOffline }
