/*
 * Checks that a bound string is a dotted-quad IPv4 address. A regex first requires four
 * dot-separated groups of one to three digits, then IPAddress.Parse rejects values that fit that
 * shape but are still not addresses.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace cytelio.ValidationRules
{
    public class Ipv4ValidationRule : ValidationRuleBase
    {
        private readonly Regex _ipV4Regex = new Regex(@"^(?:[0-9]{1,3}\.){3}[0-9]{1,3}$");

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            var ipString = GetBoundValue(value) as string;

            if (ipString != null)
            {
                if (!_ipV4Regex.IsMatch(ipString))
                    return new ValidationResult(false, $"{ipString} is not a valid IPv4 Address.");

                try
                {
                    IPAddress.Parse(ipString);
                    return ValidationResult.ValidResult;
                }
                catch (FormatException)
                {
                    return new ValidationResult(false, $"{ipString} is not a valid IPv4 Address.");
                }
            }

            // Reached when the bound value is null or not a string.
            return new ValidationResult(false, "Invalid IPv4 Address.");
        }
    }
}
