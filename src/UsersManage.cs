/*
 * Role and user records shaped for XmlSerializer: scalar properties carry XmlAttribute and are
 * written as attributes, while the string lists are written as child elements with one entry per
 * item.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// Guid gets a fresh value whenever an instance is constructed, so after deserialization it
    /// survives only when the XML has no Guid attribute. InsertDate stays DateTime.MinValue unless
    /// set. AccessItems holds the role's sub-page entries.
    /// </summary>
    public class AuthorRole
    {
        /// <summary>
        /// 角色guid
        /// </summary>
        [XmlAttributeAttribute("Guid")]
        public string Guid { get; set; } = System.Guid.NewGuid().ToString();

        /// <summary>
        /// 角色编号，
        /// </summary>
        [XmlAttributeAttribute("Name")]
        public string Name { get; set; } = "";

        /// <summary>
        /// 说明
        /// </summary>
        [XmlAttributeAttribute("Description")]
        public string Description { get; set; } = "";

        /// <summary>
        /// 创建时间
        /// </summary>
        [XmlAttributeAttribute("InsertDate")]
        public DateTime InsertDate { get; set; }

        /// <summary>
        /// 子页面
        /// </summary>
        public List<string> AccessItems { get; set; } = new List<string>();
    }

    /// <summary>
    /// Same Guid and InsertDate defaults as AuthorRole. OwnRoles holds role numbers as plain
    /// strings, and Password and Salt are separate attributes that this class stores without any
    /// processing.
    /// </summary>
    public class AuthorUser
    {
        #region 节点
        /// <summary>
        /// 用户guid
        /// </summary>
        [XmlAttributeAttribute("Guid")]
        public string Guid { get; set; } = System.Guid.NewGuid().ToString();

        /// <summary>
        /// 用户编号
        /// </summary>
        [XmlAttributeAttribute("Name")]
        public string Name { get; set; } = "";

        /// <summary>
        /// 显示名称
        /// </summary>
        [XmlAttributeAttribute("DisplayName")]
        public string DisplayName { get; set; } = "";

        /// <summary>
        /// 用户密码
        /// </summary>
        [XmlAttributeAttribute("Password")]
        public string Password { get; set; } = "";

        /// <summary>
        /// 盐值
        /// </summary>
        [XmlAttributeAttribute("Salt")]
        public string Salt { get; set; } = "";

        /// <summary>
        /// 说明
        /// </summary>
        [XmlAttributeAttribute("Description")]
        public string Description { get; set; } = "";

        /// <summary>
        /// 创建时间
        /// </summary>
        [XmlAttributeAttribute("InsertDate")]
        public DateTime InsertDate { get; set; }

        /// <summary>
        /// 角色编号
        /// </summary>
        public List<string> OwnRoles { get; set; } = new List<string>();
        #endregion
    }
}
