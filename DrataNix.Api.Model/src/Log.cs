namespace DrataNix.Api.Model
{
    //v0
    public class Log
    {
        //v0
        public string Content { get; set; }
    }
}
