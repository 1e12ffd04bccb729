/*
 * Serves a fixed set of pager pages. Fragments and their tab titles are kept in two parallel
 * lists, both appended by AddFragment. The base is built with BehaviorResumeOnlyCurrentFragment,
 * so only the page on screen reaches the resumed state.
 */
using System.Collections.Generic;
using AndroidX.Fragment.App;
using Java.Lang;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{

    internal class FragmentAdapter : FragmentPagerAdapter
    {
        private readonly List<Fragment> _fragments = new();
        private readonly List<string> _fragmentTitles = new();

        public FragmentAdapter(FragmentManager fm) : base(fm, BehaviorResumeOnlyCurrentFragment)
        {
        }

        public override int Count => _fragments.Count;

        /// <summary>
        /// Adding the fragment and its title together keeps both lists aligned by index for GetItem
        /// and GetPageTitleFormatted.
        /// </summary>
        public void AddFragment(Fragment fragment, string title)
        {
            _fragments.Add(fragment);
            _fragmentTitles.Add(title);
        }

        public override Fragment GetItem(int position)
        {
            return _fragments[position];
        }

        public override ICharSequence GetPageTitleFormatted(int position)
        {
            // Wraps the title in a Java.Lang.String because the pager expects an ICharSequence.
            return new String(_fragmentTitles[position]);
        }
    }
}
