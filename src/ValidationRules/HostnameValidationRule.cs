/*
 * Validates a bound hostname label. It reads the source value through the base helper, then checks
 * in order for a non-string value, an empty or too-long string, characters other than letters,
 * digits and hyphen, and a leading or trailing hyphen. It returns the message for the first check
 * that fails.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace cytelio.ValidationRules
{
    public class HostnameValidationRule : ValidationRuleBase
    {
        /// <summary>
        /// Matches any single character outside ASCII letters, digits and hyphen, so each match is
        /// one offending character.
        /// </summary>
        private readonly Regex _hostnameRegex = new Regex(@"[^0-9a-zA-Z-]");

        /// <summary>
        /// Public and settable, with a default limit of 63 characters.
        /// </summary>
        public int MaxCharacters { get; set; } = 63;
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            var hostname = GetBoundValue(value) as string;

            if (hostname != null)
            {
                if (hostname.Length > MaxCharacters || hostname.Length == 0)
                {
                    if (hostname.Length == 0)
                    {
                        return new ValidationResult(false, "The Hostname can not be empty.");
                    }

                    return new ValidationResult(false, $@"The Hostname can only has a maximum of {MaxCharacters} characters.");
                }

                if (_hostnameRegex.IsMatch(hostname))
                {
                    // Lists every offending character joined by semicolons, for example "a_b.c"
                    // gives "_;.".
                    return new ValidationResult(false,@"The Hostname can not contain: " + 
                        string.Join(";", 
                            _hostnameRegex.Matches(hostname)
                            .Cast<Match>()
                            .Select(match => match.Value)));
                }

                // Passes only when neither the first nor the last character is a hyphen.
                if (hostname.Length > 0 && (hostname[0] != '-' && hostname.Substring(hostname.Length - 1) != "-"))
                {
                    
                    return ValidationResult.ValidResult;
                }

                if (hostname.Length > 0 && (hostname[0] == '-'))
                {
                    return new ValidationResult(false, $@"The Hostname can not start with: {hostname[0]}");
                }

                // Reached only when the last character is a hyphen, for example "abc-".
                return new ValidationResult(false, @"The Hostname can not end with: " + hostname.Substring(hostname.Length - 1));
                
            }

            return new ValidationResult(false, "Invalid Hostname");
        }

    }
}
