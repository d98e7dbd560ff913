/*
 * Key and text for one error in BusinessResponse.ErrorMessages.
 */
namespace AdvanceRule.Shared.Models
{
    public class ErrorMessage
    {
        public string Key { get; set; }
        public string Message { get; set; }
    }
}
