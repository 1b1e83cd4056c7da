using UnityEngine;
using UnityEngine.UI;
using Core;

namespace UI
{
	public class Top10 : MonoBehaviour {
        /// <summary>
        /// Name and point text slots. This class assigns neither of them.
        /// </summary>
        public Text[] m_names;
        public Text[] m_points;
		// Use this for initialization
		void Start () {
		
		}
		
		// Update is called once per frame
		void Update () {
		
		}

        

	}

}
