/*
 * DataAnnotations validation attributes for command-line input: each checks the text form of a
 * value, lets null or empty values pass, and returns a ValidationResult with the formatted error
 * message when the check fails. One requires an integer divisible by a fixed divisor, one a
 * three-part delimited list of doubles, and one a file that exists or, when asked, one that does
 * not.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;

namespace GarviTor.General.ConsoleApplications
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public class IsDivisibleByAttribute : ValidationAttribute
    {
        private int m_Divisor = 0;
        public IsDivisibleByAttribute(int divisor)
        {
            this.m_Divisor = divisor;
        }
        protected override ValidationResult IsValid(object value,
            ValidationContext validationContext)
        {
            if (value != null && !string.IsNullOrEmpty(value.ToString()))
            {
                // A value that is not an int also fails; with divisor 4, "12" passes while "10"
                // and "abc" fail, and a divisor of 0 throws on the remainder.
                if (!int.TryParse(value.ToString(), out int number) || (number % m_Divisor) != 0)
                {
                    // A blank member name yields a null member list rather than a list holding an
                    // empty name.
                    string[] memberNames = (string.IsNullOrWhiteSpace(validationContext.MemberName) ?
                        null : new[] { validationContext.MemberName });
                    return new ValidationResult(FormatErrorMessage(validationContext.DisplayName), memberNames);
                }
            }
            return ValidationResult.Success;
        }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public class IsDoubleTupleAttribute : ValidationAttribute
    {
        private char m_Delimiter = ' ';
        public IsDoubleTupleAttribute(char delimiter)
        {
            this.m_Delimiter = delimiter;
        }
        protected override ValidationResult IsValid(object value,
            ValidationContext validationContext)
        {
            if (value != null && !string.IsNullOrEmpty(value.ToString()))
            {
                // Splitting keeps empty parts, so with delimiter ',' "1,,3" has three parts but
                // fails on the empty one; "1,2.5,-3" passes, and "1,2" fails on the count.
                string[] values = value.ToString().Split(m_Delimiter);

                if (values.Length != 3)
                {
                    string[] memberNames = (string.IsNullOrWhiteSpace(validationContext.MemberName) ?
                        null : new[] { validationContext.MemberName });
                    return new ValidationResult(FormatErrorMessage(validationContext.DisplayName), memberNames);
                }

                foreach (var a in values)
                {
                    // double.TryParse uses the current culture, so the accepted decimal separator
                    // depends on the machine's settings.
                    if (!double.TryParse(a.ToString(), out double out_value))
                    {
                        string[] memberNames = (string.IsNullOrWhiteSpace(validationContext.MemberName) ?
                            null : new[] { validationContext.MemberName });
                        return new ValidationResult(FormatErrorMessage(validationContext.DisplayName), memberNames);
                    }
                }
            }
            return ValidationResult.Success;
        }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public class ExistingFileOrEmptyAttribute : ValidationAttribute
    {
        private bool m_ErrorOnExists = false;

        public ExistingFileOrEmptyAttribute()
        {
            m_ErrorOnExists = false;
        }

        public ExistingFileOrEmptyAttribute(bool errorOnExists)
        {
            m_ErrorOnExists = errorOnExists;
        }

        protected override ValidationResult IsValid(object value,
            ValidationContext validationContext)
        {
            if (value != null && !string.IsNullOrEmpty(value.ToString()))
            {
                // With errorOnExists false, the path must name an existing file; with true, it
                // must not. File.Exists is false for a directory, so a folder path fails the first
                // mode.
                if ((m_ErrorOnExists && File.Exists(value.ToString()))
                    || (!m_ErrorOnExists && !File.Exists(value.ToString())))
                {
                    return new ValidationResult(FormatErrorMessage(validationContext.DisplayName), new List<string>() { validationContext.DisplayName });
                }
            }
            return ValidationResult.Success;
        }
    }
}
