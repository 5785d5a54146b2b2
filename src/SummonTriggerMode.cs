/*
 * Chooses whether minion summons fire on health, on a timer, or both.
 */
namespace bossadd
{
    public enum SummonTriggerMode
    {
        Health, // 체력 기반
        Timer,
        Both // 둘 다
    }
}
