/*
 * Gives the base type and the RecreateModelOption choices shared by the model clients.
 */
using Devmasters.Enums;

using TorlaTia.Entities.AI;

using Newtonsoft.Json;


namespace TorlaTia.AI.LLM.Clients;



public abstract class BaseClient
{
    protected BaseClient()
    {
    }

    public enum RecreateModelOption
    {
        None, //create only if not exitst
        IfWrong, //create only if exitst, but the tested response was not ok
        Always //crearte anyway
    }
}
