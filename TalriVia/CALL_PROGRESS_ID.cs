/*
 * Outcomes a call-progress check can report, numbered from zero in declaration order: INCOMPLETE
 * is 0 and ANSAM is 11, so reordering changes values.
 */
namespace TalriVia
{
    public enum CALL_PROGRESS_ID
    {
        CALL_PROGRESS_ID_INCOMPLETE,
        CALL_PROGRESS_ID_SILENCE,
        CALL_PROGRESS_ID_NOISE,
        CALL_PROGRESS_ID_TALKING,
        CALL_PROGRESS_ID_RINGING,
        CALL_PROGRESS_ID_DIALTONE,
        CALL_PROGRESS_ID_BUSY,
        CALL_PROGRESS_ID_FAST_BUSY,
        CALL_PROGRESS_ID_SIT,
        CALL_PROGRESS_ID_CED,
        CALL_PROGRESS_ID_CNG,
        CALL_PROGRESS_ID_ANSAM,
    }
}
