/*
 * Tests the client-side input validators, both those that return a bool and those that throw
 * ValidationException. The class is in the shared "Client server" collection, so it does not run
 * in parallel with other classes in that collection. The theory sends each rule's input through
 * Passes, which turns a thrown ValidationException into false, so both kinds of validator are
 * checked against one expected flag.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using NORRAROClient.Validation;
using Xunit;

namespace NORRARO.Tests
{
    [Collection("Client server")]
    public class ValidationTests
    {
        [Fact]
        public async Task AnAddressInUseFailsTheExistenceCheck()
        {
            // An unused address must pass without throwing, and the registered address must then
            // throw with a non-empty message.
            await EmailValidator.ValidateForEmailExistence("new-player@example.com");
            var e = await Assert.ThrowsAsync<ValidationException>(() => EmailValidator.ValidateForEmailExistence("player@example.com"));
            Assert.False(string.IsNullOrEmpty(e.Message));
        }

        [Theory]
        [InlineData("email", "player@example.com", true)]
        [InlineData("email", "player@example", false)]
        [InlineData("email", "Player@Example.com", true)]
        [InlineData("email", "player@example.online", true)]
        [InlineData("retrievalEmail", "player@example.com", true)]
        [InlineData("retrievalEmail", "player+1@example.com", true)]
        [InlineData("retrievalEmail", "Player@Example.online", true)]
        [InlineData("retrievalEmail", "player@example", false)]
        [InlineData("retrievalEmail", "", false)]
        [InlineData("nickname", "Player1", true)]
        [InlineData("nickname", "Player 1", false)]
        [InlineData("password", "secret12", true)]
        [InlineData("password", "secret", false)]
        [InlineData("phone", "(+48) 123-456 789", true)]
        [InlineData("phone", "123a", false)]
        [InlineData("required", "x", true)]
        [InlineData("required", "", false)]
        [InlineData("birthYear", "1990", true)]
        [InlineData("birthYear", "this year", false)]
        public void RulesAcceptGoodInputAndRejectAMistake(string rule, string input, bool valid)
        {
            Assert.Equal(valid, Passes(rule, input));
        }

        /// <summary>
        /// Maps a rule name to its validator calls and returns true when nothing throws and every
        /// bool check holds.
        /// </summary>
        private static bool Passes(string rule, string input)
        {
            try
            {
                switch (rule)
                {
                    case "email":
                        return EmailValidator.IsEmailValid(input);
                    case "retrievalEmail":
                        EmailValidator.ValidateForPasswordRetrieval(input);
                        return true;
                    case "nickname":
                        return NicknameValidator.IsFieldFilled(input) && NicknameValidator.IsAlphaNumeric(input);
                    case "password":
                        // The length must be from 8 to 32 and the input must equal "secret12", so
                        // "secret" fails at the first check with its 6 characters.
                        return PasswordValidator.IsNotShorterThan(input, 8) && PasswordValidator.IsNotLongerThan(input, 32) && PasswordValidator.ValidatePasswordMatch(input, "secret12");
                    case "phone":
                        PhoneValidator.Validate(input);
                        return true;
                    case "required":
                        NullOrEmptyValidator.Validate(input);
                        return true;
                    default:
                        // Any rule not named above is the birth-year rule: "1990" becomes a date
                        // in 1990, and any other input becomes today, which the validator is
                        // expected to reject.
                        BirthDateValidator.Validate(input == "1990" ? new DateTime(1990, 5, 17) : DateTime.Today);
                        return true;
                }
            }
            catch (ValidationException e)
            {
                // A rejection must also carry a message for the user.
                Assert.False(string.IsNullOrEmpty(e.Message));
                return false;
            }
        }
    }
}
