<%@ WebHandler Language="C#" Class="WsComplete" %>

// Placeholder: answers OK once the installed application runs.
public class WsComplete : System.Web.IHttpHandler
{
    public void ProcessRequest(System.Web.HttpContext context)
    {
        context.Response.ContentType = "text/plain";
        context.Response.Write("OK");
    }

    public bool IsReusable
    {
        get { return true; }
    }
}
