/*
 * Serves six Zenon entity sets from the session-specific data model, each through a provider that
 * turns an equality filter on the entity's key into a direct lookup. GetData receives a list of
 * binary expressions and removes from it every equality on the key property. It stores the rest in
 * the current ZenonOperationContext and returns either the one matching item or the whole
 * collection. The key property name comes from the entity type's DataServiceKey attribute at
 * construction, and CheckExpression hands the found key value back to GetData through instance
 * fields.
 */
namespace Everywhere.Service.Data.Provider
{
	using System.Collections.Generic;
	using System.Data.Services;
	using System.Data.Services.Common;
	using System.Linq;
	using System.Linq.Expressions;
	using CDDataService;
	using CDDataService.Data;
	using Everywhere.Service.Service;

	/// <summary>
	/// Looks up ZenonEquipmentModel items by their string key; the five providers below repeat this
	/// pattern and differ only in entity type and key type.
	/// </summary>
	class EquipmentModelQueryProvider : BinaryExpressionFinderQueryProvider<ZenonEquipmentModel>
	{
		ZenonDataModelSessionSpecific model;
		/// <summary>
		/// Name of the first key declared by DataServiceKey on ZenonEquipmentModel; any further key
		/// names are ignored.
		/// </summary>
		string keyName;
		/// <summary>
		/// keyValue and keyExpressionFound are written by CheckExpression while RemoveAll runs,
		/// because the predicate has no other way to pass the captured value back to GetData.
		/// </summary>
		string keyValue;
		bool keyExpressionFound;

		/// <summary>
		/// Predicate for RemoveAll: returns true, so the expression is removed, only for an Equal
		/// node that the helper matches against the key property of ZenonEquipmentModel, and in
		/// that case the compared string lands in keyValue.
		/// </summary>
		private bool CheckExpression (BinaryExpression expression)
		{
		    if(expression.NodeType == ExpressionType.Equal)
			{
				if(ExpressionTreeHelpers.GetValueFromBinaryExpression<string>(expression, typeof(ZenonEquipmentModel), keyName, ref keyValue))
				{
					keyExpressionFound = true;
					return true;
				}
            }
			
			return false;
		}

		public EquipmentModelQueryProvider(ZenonDataModelSessionSpecific model)
		{
			this.model = model;

			// Indexing [0] throws when the type carries no DataServiceKey attribute, so the entity
			// type must declare one.
			DataServiceKeyAttribute dataServiceKeyAttribute = (DataServiceKeyAttribute)typeof(ZenonEquipmentModel).GetCustomAttributes(typeof(DataServiceKeyAttribute), true)[0];

			this.keyName = dataServiceKeyAttribute.KeyNames[0];
		}

		protected override IQueryable GetData(List<BinaryExpression> expressions)
		{
			ZenonEquipmentModel item = null;

			// Reset on every call; otherwise a key found in an earlier query on this instance
			// would turn the next query into a key lookup.
			this.keyExpressionFound = false;

			// Removes every key-equality expression: for a filter of key eq 'A' and another
			// property eq 'B', only the comparison on the other property stays in the list.
			expressions.RemoveAll(CheckExpression);

			// The remaining non-key expressions are handed on through the current operation
			// context, and GetData does not apply them itself. This needs a context already
			// created for the operation, as ZenonDataService.CreateDataSource does.
			OperationContextExtension<ZenonOperationContext>.Current.QueryBinaryExpressions = expressions;

			List<ZenonEquipmentModel> items = new List<ZenonEquipmentModel>();

			if(this.keyExpressionFound)
			{
				// With a key filter, the result holds one item if the key exists and none
				// otherwise, without scanning the collection.
				if(ZenonEquipmentModel.GetCollection(this.model).TryGetValue(this.keyValue, out item))
				{
					items.Add(item);
				}
			}
			else
			{
				// Without a key filter, every item of the collection is returned.
				return ZenonEquipmentModel.GetCollection(this.model).Values.AsQueryable();
			}

			return items.AsQueryable();
		}
	}

	/// <summary>
	/// Same as EquipmentModelQueryProvider, for ZenonEquipmentGroup with a string key.
	/// </summary>
	class EquipmentGroupQueryProvider : BinaryExpressionFinderQueryProvider<ZenonEquipmentGroup>
	{
		ZenonDataModelSessionSpecific model;
		string keyName;
		string keyValue;
		bool keyExpressionFound;

		private bool CheckExpression (BinaryExpression expression)
		{
		    if(expression.NodeType == ExpressionType.Equal)
			{
				if(ExpressionTreeHelpers.GetValueFromBinaryExpression<string>(expression, typeof(ZenonEquipmentGroup), keyName, ref keyValue))
				{
					keyExpressionFound = true;
					return true;
				}
            }
			
			return false;
		}

		public EquipmentGroupQueryProvider(ZenonDataModelSessionSpecific model)
		{
			this.model = model;

			DataServiceKeyAttribute dataServiceKeyAttribute = (DataServiceKeyAttribute)typeof(ZenonEquipmentGroup).GetCustomAttributes(typeof(DataServiceKeyAttribute), true)[0];

			this.keyName = dataServiceKeyAttribute.KeyNames[0];
		}

		protected override IQueryable GetData(List<BinaryExpression> expressions)
		{
			ZenonEquipmentGroup item = null;

			this.keyExpressionFound = false;

			expressions.RemoveAll(CheckExpression);

			OperationContextExtension<ZenonOperationContext>.Current.QueryBinaryExpressions = expressions;

			List<ZenonEquipmentGroup> items = new List<ZenonEquipmentGroup>();

			if(this.keyExpressionFound)
			{
				if(ZenonEquipmentGroup.GetCollection(this.model).TryGetValue(this.keyValue, out item))
				{
					items.Add(item);
				}
			}
			else
			{
				return ZenonEquipmentGroup.GetCollection(this.model).Values.AsQueryable();
			}

			return items.AsQueryable();
		}
	}

	/// <summary>
	/// Same pattern for ZenonArchive, also with a string key.
	/// </summary>
	class ArchiveQueryProvider : BinaryExpressionFinderQueryProvider<ZenonArchive>
	{
		ZenonDataModelSessionSpecific model;
		string keyName;
		string keyValue;
		bool keyExpressionFound;

		private bool CheckExpression (BinaryExpression expression)
		{
		    if(expression.NodeType == ExpressionType.Equal)
			{
				if(ExpressionTreeHelpers.GetValueFromBinaryExpression<string>(expression, typeof(ZenonArchive), keyName, ref keyValue))
				{
					keyExpressionFound = true;
					return true;
				}
            }
			
			return false;
		}

		public ArchiveQueryProvider(ZenonDataModelSessionSpecific model)
		{
			this.model = model;

			DataServiceKeyAttribute dataServiceKeyAttribute = (DataServiceKeyAttribute)typeof(ZenonArchive).GetCustomAttributes(typeof(DataServiceKeyAttribute), true)[0];

			this.keyName = dataServiceKeyAttribute.KeyNames[0];
		}

		protected override IQueryable GetData(List<BinaryExpression> expressions)
		{
			ZenonArchive item = null;

			this.keyExpressionFound = false;

			expressions.RemoveAll(CheckExpression);

			OperationContextExtension<ZenonOperationContext>.Current.QueryBinaryExpressions = expressions;

			List<ZenonArchive> items = new List<ZenonArchive>();

			if(this.keyExpressionFound)
			{
				if(ZenonArchive.GetCollection(this.model).TryGetValue(this.keyValue, out item))
				{
					items.Add(item);
				}
			}
			else
			{
				return ZenonArchive.GetCollection(this.model).Values.AsQueryable();
			}

			return items.AsQueryable();
		}
	}

	/// <summary>
	/// Same pattern for ZenonVariable, but the key is read as an int and the collection is looked
	/// up by int.
	/// </summary>
	class VariableQueryProvider : BinaryExpressionFinderQueryProvider<ZenonVariable>
	{
		ZenonDataModelSessionSpecific model;
		string keyName;
		/// <summary>
		/// Typed int to match the key passed to the collection's TryGetValue.
		/// </summary>
		int keyValue;
		bool keyExpressionFound;

		private bool CheckExpression (BinaryExpression expression)
		{
		    if(expression.NodeType == ExpressionType.Equal)
			{
				if(ExpressionTreeHelpers.GetValueFromBinaryExpression<int>(expression, typeof(ZenonVariable), keyName, ref keyValue))
				{
					keyExpressionFound = true;
					return true;
				}
            }
			
			return false;
		}

		public VariableQueryProvider(ZenonDataModelSessionSpecific model)
		{
			this.model = model;

			DataServiceKeyAttribute dataServiceKeyAttribute = (DataServiceKeyAttribute)typeof(ZenonVariable).GetCustomAttributes(typeof(DataServiceKeyAttribute), true)[0];

			this.keyName = dataServiceKeyAttribute.KeyNames[0];
		}

		protected override IQueryable GetData(List<BinaryExpression> expressions)
		{
			ZenonVariable item = null;

			this.keyExpressionFound = false;

			expressions.RemoveAll(CheckExpression);

			OperationContextExtension<ZenonOperationContext>.Current.QueryBinaryExpressions = expressions;

			List<ZenonVariable> items = new List<ZenonVariable>();

			if(this.keyExpressionFound)
			{
				if(ZenonVariable.GetCollection(this.model).TryGetValue(this.keyValue, out item))
				{
					items.Add(item);
				}
			}
			else
			{
				return ZenonVariable.GetCollection(this.model).Values.AsQueryable();
			}

			return items.AsQueryable();
		}
	}

	/// <summary>
	/// Same int-key pattern for ZenonAlarmGroup.
	/// </summary>
	class AlarmGroupQueryProvider : BinaryExpressionFinderQueryProvider<ZenonAlarmGroup>
	{
		ZenonDataModelSessionSpecific model;
		string keyName;
		int keyValue;
		bool keyExpressionFound;

		private bool CheckExpression (BinaryExpression expression)
		{
		    if(expression.NodeType == ExpressionType.Equal)
			{
				if(ExpressionTreeHelpers.GetValueFromBinaryExpression<int>(expression, typeof(ZenonAlarmGroup), keyName, ref keyValue))
				{
					keyExpressionFound = true;
					return true;
				}
            }
			
			return false;
		}

		public AlarmGroupQueryProvider(ZenonDataModelSessionSpecific model)
		{
			this.model = model;

			DataServiceKeyAttribute dataServiceKeyAttribute = (DataServiceKeyAttribute)typeof(ZenonAlarmGroup).GetCustomAttributes(typeof(DataServiceKeyAttribute), true)[0];

			this.keyName = dataServiceKeyAttribute.KeyNames[0];
		}

		protected override IQueryable GetData(List<BinaryExpression> expressions)
		{
			ZenonAlarmGroup item = null;

			this.keyExpressionFound = false;

			expressions.RemoveAll(CheckExpression);

			OperationContextExtension<ZenonOperationContext>.Current.QueryBinaryExpressions = expressions;

			List<ZenonAlarmGroup> items = new List<ZenonAlarmGroup>();

			if(this.keyExpressionFound)
			{
				if(ZenonAlarmGroup.GetCollection(this.model).TryGetValue(this.keyValue, out item))
				{
					items.Add(item);
				}
			}
			else
			{
				return ZenonAlarmGroup.GetCollection(this.model).Values.AsQueryable();
			}

			return items.AsQueryable();
		}
	}

	/// <summary>
	/// Same int-key pattern for ZenonAlarmClass.
	/// </summary>
	class AlarmClassQueryProvider : BinaryExpressionFinderQueryProvider<ZenonAlarmClass>
	{
		ZenonDataModelSessionSpecific model;
		string keyName;
		int keyValue;
		bool keyExpressionFound;

		private bool CheckExpression (BinaryExpression expression)
		{
		    if(expression.NodeType == ExpressionType.Equal)
			{
				if(ExpressionTreeHelpers.GetValueFromBinaryExpression<int>(expression, typeof(ZenonAlarmClass), keyName, ref keyValue))
				{
					keyExpressionFound = true;
					return true;
				}
            }
			
			return false;
		}

		public AlarmClassQueryProvider(ZenonDataModelSessionSpecific model)
		{
			this.model = model;

			DataServiceKeyAttribute dataServiceKeyAttribute = (DataServiceKeyAttribute)typeof(ZenonAlarmClass).GetCustomAttributes(typeof(DataServiceKeyAttribute), true)[0];

			this.keyName = dataServiceKeyAttribute.KeyNames[0];
		}

		protected override IQueryable GetData(List<BinaryExpression> expressions)
		{
			ZenonAlarmClass item = null;

			this.keyExpressionFound = false;

			expressions.RemoveAll(CheckExpression);

			OperationContextExtension<ZenonOperationContext>.Current.QueryBinaryExpressions = expressions;

			List<ZenonAlarmClass> items = new List<ZenonAlarmClass>();

			if(this.keyExpressionFound)
			{
				// As in the other providers, a key that is not in the collection yields an empty
				// result rather than an error.
				if(ZenonAlarmClass.GetCollection(this.model).TryGetValue(this.keyValue, out item))
				{
					items.Add(item);
				}
			}
			else
			{
				return ZenonAlarmClass.GetCollection(this.model).Values.AsQueryable();
			}

			return items.AsQueryable();
		}
	}
}
