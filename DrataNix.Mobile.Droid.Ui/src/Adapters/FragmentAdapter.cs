/*
 * Keeps fragments and their tab titles in two lists added in pairs, so that index N in one matches
 * index N in the other. The base class is created with BehaviorResumeOnlyCurrentFragment, so only
 * the page on screen is resumed.
 */
using Java.Lang;
using System.Collections.Generic;
using AndroidX.Fragment.App;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    internal class FragmentAdapter : FragmentPagerAdapter
    {
        public override int Count => _fragments.Count;
        private readonly List<Fragment> _fragments = new List<Fragment>();
        private readonly List<string> _fragmentTitles = new List<string>();

        public FragmentAdapter(FragmentManager fm) : base(fm, BehaviorResumeOnlyCurrentFragment)
        {
        }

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
            // Wraps the stored title as a Java string because the method must return an
            // ICharSequence.
            return new String(_fragmentTitles[position]);
        }
    }
}
