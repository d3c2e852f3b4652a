/*
 * A PropertyValidator with the required rule must fail on an empty name with the message is
 * required. Run again on a filled name, the same validator must become valid and clear its
 * message.
 */
using TorviVia.Validation.Rules;
using Xunit;

namespace TorviVia.Tests
{
    public class ValidationTests
    {
        private class Person
        {
            public string Name { get; set; }
        }

        [Fact]
        public void PropertyValidatorReportsRequiredRule()
        {
            var validator = new PropertyValidator<Person, string>(p => p.Name, new IsRequiredRule());

            validator.Validate(new Person { Name = "" });
            Assert.False(validator.IsValid);
            Assert.Equal("is required", validator.ErrorMessage);

            validator.Validate(new Person { Name = "Ann" });
            Assert.True(validator.IsValid);
            Assert.Equal("", validator.ErrorMessage);
        }
    }
}
