/*
 * Addresses one member of the object held by a parent EditableValue. Gets and sets resolve the
 * parent's current object and hand it to the EditableMemberInfo, so every access reflects the
 * parent's latest value. The internal constructor with InitializeParent and InitializeMember fills
 * an instance after creation, and Reset clears the member.
 */
using System;

namespace Carbon.Attributes
{
    public sealed class EditableMemberValue : EditableValue
    {
        // Fields
        private EditableValue mPathParent;
        
        private EditableMemberInfo mMemberInfo;


        // Properties
        public override Type DeclarationType
        {
            get { return mMemberInfo.DeclarationType; }
        }

        public override EditableValue PathParent
        {
            get { return mPathParent; }
        }

        public EditableMemberInfo MemberInfo
        {
            get { return mMemberInfo; }
            private set { mMemberInfo = value; }
        }


        // Constructor
        public EditableMemberValue(EditableValue pathParent, EditableMemberInfo member)
        {
            MemberInfo = member;
            mPathParent = pathParent;
        }

        // Methods
        public override object GetValue()
        {
            // The parent is evaluated again on every call; if it holds null, the result depends on
            // EditableMemberInfo.GetValue.
            return MemberInfo.GetValue(mPathParent.GetValue());
        }

        public override void SetValue(object value)
        {
            // The member is set on the object the parent returns right now. The parent itself is
            // not written back.
            MemberInfo.SetValue(mPathParent.GetValue(), value);
        }


        internal EditableMemberValue()
        { }

        internal void InitializeParent(EditableValue pathParent)
        {
            mPathParent = pathParent;
        }

        internal void InitializeMember(EditableMemberInfo member)
        {
            MemberInfo = member;
        }

        internal override void Reset()
        {
            // The parent reference is left as it is; only the member is cleared.
            mMemberInfo = default;
            base.Reset();
        }
    }
}
