/*
 * Chooses whether minion summons fire on health, on a timer, or both.
 */
namespace bossadd
{
    public enum SummonTriggerMode
    {
        Health, // (d) 체력 기반
        Timer,
        Both // (f) 둘 다
    }
}
