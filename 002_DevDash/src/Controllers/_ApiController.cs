/*
 * Empty abstract base over Web API's ApiController that the dashboard controllers derive from.
 */
using System.Web.Http;
using DevDash.PelleVik;


namespace DevDash.Controllers
{
    public abstract class _ApiController : ApiController
    {

    }
}
