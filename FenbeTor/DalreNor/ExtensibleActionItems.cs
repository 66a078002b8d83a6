/*
 * Holds the custom actions available for one cloud and entity, rebuilt on each ReloadItems call
 * from the action result in DataMgr. The latest constructed instance is exposed through the static
 * _self.
 */
using FenbeTor.Logic.RCLibrary;
using System.Collections.Generic;

namespace DalreNor
{
    public class ExtensibleActionItems : AsyncObservableCollection<ExtensibleActionItem>
    {
        public static ExtensibleActionItems _self;

        public ExtensibleActionItems()
        {
            _self = this;
        }

        public void ReloadItems(string cloudId, string entity)
        {
            // Cleared first, so a missing or empty action result, or no matching action, leaves
            // the list empty.
            Clear();

            RCActionResult actionResult = DataMgr.Instance.GetActionResult();
            if (actionResult != null && actionResult.result != null && actionResult.result.Count > 0)
            {
                List<RCAction> customActions = actionResult.FindActions(cloudId, entity);

                if (customActions != null && customActions.Count > 0)
                {
                    foreach (RCAction customAction in customActions)
                    {
                        ExtensibleActionItem actionItem = new ExtensibleActionItem()
                        {
                            url = customAction.url,
                            type = customAction.type,
                            name = customAction.name
                        };
                        Add(actionItem);
                    }
                }
            }
        }
    }
}
