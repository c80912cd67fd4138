namespace ObtaRel.StationManager.Shared.Models;

/// <summary>
/// Turns a US phone number into the E.164 form (+1XXXXXXXXXX) that Twilio dials.
/// </summary>
public static class PhoneNumberFormatter
{
    public static bool TryNormalizeUsPhone(string? input, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        // Punctuation and spaces are dropped; any letter makes the number invalid.
        if (input.Any(character => char.IsLetter(character)))
        {
            return false;
        }

        string digits = new(input.Where(char.IsDigit).ToArray());
        if (digits.Length == 11 && digits[0] == '1')
        {
            digits = digits[1..];
        }
        else if (input.TrimStart().StartsWith('+'))
        {
            // A leading + is only taken as the US country code +1.
            return false;
        }

        if (digits.Length != 10)
        {
            return false;
        }

        normalized = "+1" + digits;
        return true;
    }
}
