/*
 * Optional device and drive choices for DMK work, with the Shugart bus on by default.
 */
namespace RenriVel.Services;

public sealed record DmkOptions(string? Device = null, string? Drive = null, bool ShugartBus = true);
