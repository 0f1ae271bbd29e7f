namespace TalneTec.Core;

/// <summary>
/// Read-only subscription-plan metadata for the commercial TalneTec build.
/// </summary>
public sealed record SubscriptionPlanInfo(
    string Plan,
    int DeviceLimit,
    string PriceMonthly,
    string PriceYearly);
