/*
 * Describes one processor response code with an Id, code, name and description; DisplayName
 * attributes give the captions that data-bound views show.
 */
using System.ComponentModel;

namespace PaymentProcessing.Models.Processors
{
    public class ResponseCode
    {
        public int Id { get; set; }
        [DisplayName("Code")]
        public string Code { get; set; }
        [DisplayName("Name")]
        public string Name { get; set; }
        [DisplayName("Description")]
        public string Description { get; set; }
    }
}
