/*
 * Checks a password against the same length, character-class and distinct-character rules that the
 * Identity options enforce, and collects one phrase for each rule it breaks. GetProblems runs the
 * checks and can also be called on its own. IsValid joins its phrases into one sentence for model
 * validation.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace BravoTo.WebHost.Identity
{
    /// <summary>
    /// Enforces the password rules configured in <see cref="Installers.IdentityInstaller"/>
    /// (digit, lower and upper case letter, non-alphanumeric character, at least 10 characters
    /// and 4 distinct characters).
    /// </summary>
    public class PasswordRequirementsAttribute : ValidationAttribute
    {
        public static IReadOnlyList<string> GetProblems(string password)
        {
            // A null value is treated as empty, so the caller gets a list of failed rules rather
            // than an exception.
            password = password ?? string.Empty;
            var problems = new List<string>();

            if (password.Length < PasswordRules.RequiredLength)
            {
                problems.Add($"be at least {PasswordRules.RequiredLength} characters long");
            }
            if (!password.Any(c => char.IsDigit(c)))
            {
                problems.Add("contain a digit");
            }
            if (!password.Any(c => char.IsLower(c)))
            {
                problems.Add("contain a lowercase letter");
            }
            if (!password.Any(c => char.IsUpper(c)))
            {
                problems.Add("contain an uppercase letter");
            }
            // All returns true for an empty string, so an empty password is also reported as
            // lacking a special character. Any character that is not a letter or digit, such as a
            // space, satisfies this rule.
            if (password.All(c => char.IsLetterOrDigit(c)))
            {
                problems.Add("contain a special character");
            }
            // Distinct compares chars exactly, so 'a' and 'A' count as two different characters.
            if (password.Distinct().Count() < PasswordRules.RequiredUniqueChars)
            {
                problems.Add($"contain at least {PasswordRules.RequiredUniqueChars} different characters");
            }

            return problems;
        }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            var problems = GetProblems(value as string);
            if (problems.Count == 0)
            {
                return ValidationResult.Success;
            }

            // One problem is used as it is. For three problems A, B and C the text becomes "A, B
            // and C", giving for example "Password must A, B and C."
            var problemList = problems.Count == 1
                ? problems[0]
                : string.Join(", ", problems.Take(problems.Count - 1)) + " and " + problems[problems.Count - 1];
            return new ValidationResult(validationContext.DisplayName + " must " + problemList + ".");
        }
    }
}
