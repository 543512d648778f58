/*
 * Base for observable objects. SetProperty assigns a backing field and raises PropertyChanged only
 * when the new value differs. OnPropertyChanged raises the event for any name, which Node uses to
 * report a change under the node's own name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Galvolor.Scada.App.Base
{
    public abstract class NotifyProperty : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// 设置属性的值并在成功设置后引发属性的更改已通知事件
        /// </summary>
        /// <typeparam name="T">ViewModelBase引用的类型</typeparam>
        /// <param name="member">更改的字段</param>
        /// <param name="value">实现中字段的实际值</param>
        /// <param name="propertyName">用于  <see cref="P:GalaSoft.MvvmLight.ObservableObject.PropertyChanged"/> 的属性名称，与其参数提供有关属性名称的信息的属性不同。</param>
        /// <returns>仅在成功设置该字段值后为 true ，否则为 false。</returns>
        protected virtual bool SetProperty<T>(ref T member, T value, [CallerMemberName] string propertyName = null)
        {
            // EqualityComparer<T>.Default falls back to Equals, so for arrays this is reference
            // equality, and a new array with equal contents still counts as a change.
            if (EqualityComparer<T>.Default.Equals(member, value))
            {
                return false;
            }
            member = value;
            OnPropertyChanged(propertyName);
            return true;
        }
        /// <summary>
        /// 激活属性的事件
        /// </summary>
        /// <param name="propertyName">用于  <see cref="propertyName"/> 的属性名称，与其参数提供有关属性名称的信息的属性不同。</param>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
           
                PropertyChanged?.Invoke(this,
                    new PropertyChangedEventArgs(propertyName));
          

          
        }
    }
}
