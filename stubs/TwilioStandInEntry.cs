// Stand-in for the Twilio REST API: one accepted text message or voice call.
namespace ObtaRel.StationManager.Stubs;

public sealed record TwilioStandInEntry(string Kind, string AccountSid, string To, string From, string Content);
