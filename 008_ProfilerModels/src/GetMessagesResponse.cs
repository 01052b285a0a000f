/*
 * The response body is itself a list of Message items.
 */
using System.Collections.Generic;

namespace Profiler.Models
{
    public class GetMessagesResponse : List<Message>
    {
    }
}
