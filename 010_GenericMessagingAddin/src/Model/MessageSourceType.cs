/*
 * Lists the sources a message can come from: UPE, CMS or SLRecs.
 */
namespace GenericMessagingAddin.Model
{
    public enum MessageSourceType
    {
        UPE,
        CMS,
        SLRecs
    }

}
