/*
 * Internal lookup contract that yields the LaneRules for a given topic string.
 */
namespace Port.Async
{
    internal interface LaneRuleFactory
    {
        LaneRules RulesFor(string topic);
    }
}
