/*
 * Builds an in-game scoreboard. TeamListDlg instantiates one InGameTeamListElement per connected
 * player item. Each element fills its texts from the item, listens to the item's property and
 * destroy events and to the rules' team-change event, moves itself into the friendly or enemy
 * list, and reorders its siblings by kills. Show fades the panel's CanvasGroup in or out and
 * re-places every element into its team list.
 */
using Core;
using MMO.Client.Unity;
using MMO.Client.Unity.Items;
using MMO.Common;
using MMO.Common.World.Rules;
using Rules;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class InGameTeamListElement : MonoBehaviour
    {
        public Text m_name;
        public Text m_kills;
        public Text m_death;
        public Text m_level;
        Item m_item;
        public int Kills { get; private set; }
        RectTransform m_myTeamList;
        RectTransform m_enamyTeamList;

        /// <summary>
        /// Instantiate runs OnEnable before Init has set m_item, hence the guard. Init calls it
        /// again afterwards, and re-enabling the scoreboard refreshes the texts from current
        /// values. Items that are not AvatarItem leave the texts unchanged.
        /// </summary>
        void OnEnable()
        {
            if (m_item == null) return;
            var avatar = m_item as AvatarItem;
            if (avatar != null)
            {
                m_name.text = Game.Instance.LocalizeString(m_item.Name);
                m_kills.text = avatar.KillsStats.ToString();
                m_death.text = avatar.DeathStats.ToString();
                m_level.text = Game.Xp2LevelName(avatar.Xp);
            }
        }

        void OnDestroy()
        {
            if (Game.Instance.Rules != null)
                Game.Instance.Rules.onChangeLocalPlayerTeam -= OnLocalPlayerChangeTeam;

            if (m_item != null)
            {
                m_item.OnDestroy -= OnItemDestroy;
                m_item.PropertyChanged -= OnPropChanged;
            }
        }

        /// <summary>
        /// Team placement is applied at once only when a local player item exists, because
        /// OnLocalPlayerChangeTeam compares against it. Otherwise the element waits for the
        /// team-change event.
        /// </summary>
        public void Init(Item item, RectTransform myTeam, RectTransform enamyTeam)
        {
            m_item = item;
            m_item.OnDestroy += OnItemDestroy;
            m_item.PropertyChanged += OnPropChanged;
            m_myTeamList = myTeam;
            m_enamyTeamList = enamyTeam;
            OnEnable();
            Game.Instance.Rules.onChangeLocalPlayerTeam += OnLocalPlayerChangeTeam;
            if (Game.Instance.Rules.LocalPlayer != null && 
                Game.Instance.Rules.LocalPlayer.Item != null)
                OnLocalPlayerChangeTeam();
        }

        private void OnPropChanged(Item item, string name, object val)
        {
            if (ItemPropertiesName.Xp == name)
            {
                var avatar = m_item as AvatarItem;
                m_level.text = Game.Xp2LevelName(avatar.Xp);
            }
            else if(ItemPropertiesName.Name == name)
            {
                m_name.text = Game.Instance.LocalizeString(m_item.Name);
            }
            else if(CTF.Property_ItemDeads == name)
            {
                var avatar = m_item as AvatarItem;
                m_death.text = avatar.DeathStats.ToString();
            }
            else if(CTF.Property_ItemKills == name)
            {
                var avatar = m_item as AvatarItem;
                this.Kills = avatar.KillsStats;
                m_kills.text = avatar.KillsStats.ToString();
                int siblingIndex = 0;
                var childs = transform.parent.GetComponentsInChildren<InGameTeamListElement>();
                // Ordering by 10000 - Kills puts the highest kills first. For example, kills 3, 7
                // and 5 give keys 9997, 9993 and 9995, so the order becomes 7, 5, 3. OrderBy is
                // stable, so tied players keep their current relative order.
                foreach (var child in childs.OrderBy(el => 10000 - el.Kills))
                {
                    child.transform.SetSiblingIndex(siblingIndex);
                    siblingIndex++;
                }
            }
        }

        public void OnLocalPlayerChangeTeam()
        {
            // Without an enemy team every element goes into m_myTeamList. With one, the local
            // player's item must exist for the team comparison.
            if(Game.Instance.Rules.HaveEnamyTeam)
                if (m_item.Team == Game.Instance.Rules.LocalPlayer.Item.Team)
                    transform.SetParent(m_myTeamList, false);
                else
                    transform.SetParent(m_enamyTeamList, false);
            else
                transform.SetParent(m_myTeamList, false);
        }

        private void OnItemDestroy(Item item)
        {
            // Clearing m_item makes later OnEnable and OnDestroy calls skip the destroyed item.
            m_item = null;
            EntryPoint.AppEntry.DestroyGameObject(gameObject, 0f);
        }
    }

    public class TeamListDlg : MonoBehaviour
    {
        public CanvasGroup m_group;
        public RectTransform m_myTeamList;
        public RectTransform m_enamyTeamList;
        public InGameTeamListElement m_elementPref;
        public RectTransform m_enamyTeam;

        // Use this for initialization
        void Start()
        {
        }

        void OnDestroy()
        {
        }

        public void OnConnectPlayer(Item item)
        {
            var element = Instantiate(m_elementPref);
            element.Init(item, m_myTeamList, m_enamyTeamList);
        }

        public void Show(bool bShow)
        {
            // The object is activated before StartCoroutine, which cannot run on an inactive
            // object. When hiding, the object stays active until the fade ends. StopAllCoroutines
            // ends any earlier fade so two fades never change alpha at once.
            if (bShow) gameObject.SetActive(true);
            m_enamyTeam.gameObject.SetActive(Game.Instance.Rules.HaveEnamyTeam);
            StopAllCoroutines();
            StartCoroutine(AnimateShow(bShow));
            var els = this.transform.GetComponentsInChildren<InGameTeamListElement>();
            foreach (var el in els)
                el.OnLocalPlayerChangeTeam();
        }

        IEnumerator AnimateShow(bool bShow)
        {
            // Alpha moves by 0.1 every 0.05 s. Showing stops at 0.9 or more and snaps to 1; hiding
            // stops at 0.1 or less and then deactivates. A full fade therefore takes about half a
            // second.
            while (true)
            {
                yield return new WaitForSeconds(0.05f);
                if (bShow)
                {
                    m_group.alpha += 0.1f;
                    if (m_group.alpha >= 0.9f) break;
                }
                else
                {
                    m_group.alpha -= 0.1f;
                    if(m_group.alpha <= 0.1f) break;
                }
            }
            if (bShow) m_group.alpha = 1f;
            else gameObject.SetActive(false);
        }
    }

}
