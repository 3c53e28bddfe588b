/*
 * Immutable value pairing a group letter with a clock number.
 */
namespace GaldeRix.Core.Models;

public readonly record struct SerialSendTarget(string GroupLetter, int ClockNumber);
