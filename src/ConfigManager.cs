/*
 * Loads Configuration.xml from the current directory once into a singleton and indexes its recipes
 * by a dotted equipment, stream and function key. getInstance builds the instance under a lock.
 * open reads the whole file into config, and parse loads that text as XML and hands the config
 * element to parseModelNodes. parseModelNodes turns each child element into a TModel with its
 * TRecipe list and stores it in the synchronized modelsHash. getRecipeInfo rebuilds the same key
 * and scans that model's recipes for a PPID. Parse and lookup errors are shown in a message box
 * and swallowed, so a bad entry yields a table with fewer or no models rather than an exception.
 */
using System;
using System.Collections;
using System.Xml;
using System.IO;
using System.Windows.Forms;

namespace TIBRVClient
{
	/// <summary>
	/// ConfigManager에 대한 요약 설명입니다.
	/// Configuration.xml 파일을 읽어들여 장비(eqid, stream, function)별
	/// Recipe 정보를 해쉬테이블에 저장한다.
	/// 
	/// 사용법: ConfigManager.getInstance().getRecipeInfo(eqpId, streamNo, functionNo, PPID);
	/// </summary>
	public class ConfigManager
	{
		/// <summary>
		/// One equipment entry: the three key parts plus the TRecipe objects read from its child
		/// nodes, kept in document order.
		/// </summary>
		public class TModel
		{
			public string eqpId;
			public string streamNo;
			public string functionNo;

			public ArrayList arrRecipes;

			public TModel()
			{
				eqpId					= "";
				streamNo				= "";
				functionNo				= "";
				arrRecipes				= new ArrayList();
			}
		}

		/// <summary>
		/// One recipe child node, holding its ppid attribute and its inner text. RecipeManager
		/// later flattens that text and returns it as a reply.
		/// </summary>
		public class TRecipe
		{			
			public string PPID;
			public string recipeData;

			public TRecipe()
			{
				PPID					= "";
				recipeData				= "";
			}
		}

		
		//원본 Xml 파일
		private string config						= "";

		// lock object
		private static Object lockObject			= new Object();

		// 싱글톤 객체
		private static ConfigManager configManager	= null;

		// 생성된 모델 해시 테이블
		private Hashtable modelsHash				= Hashtable.Synchronized( new Hashtable() );

		//===========================================================================================================
		// 생성자
		//===========================================================================================================
		private ConfigManager()
		{

		}

		//===========================================================================================================
		// 싱글톤 방식으로 구현한다.
		//===========================================================================================================
		public static ConfigManager getInstance()
		{
			// The outer test skips the lock once the instance exists. The inner test, under the
			// lock, stops a thread that waited on the lock from building a second instance.
			if( configManager == null )
			{
				lock( lockObject )
				{
					try
					{
						if( configManager == null )
						{
							ConfigManager instance	= new ConfigManager();

							// 열기. 다 읽은 뒤에 공개하여 다른 쓰레드가 읽는 중인 테이블을 보지 않게 한다.
							try
							{
								instance.open();
							}
							finally
							{
								// The instance is assigned in finally, so it is published even
								// when open throws. The exception still reaches the outer catch
								// and is shown, and later callers get an instance whose table
								// holds whatever was parsed.
								configManager = instance;
							}
						}
					}
					catch( Exception ex )
					{
						MessageBox.Show( "Exception : " + ex.Message );
					}
				}
			}

			return configManager;
		}

		//===========================================================================================================
		// Xml 파일을 읽어들인다.
		//===========================================================================================================
		private void open()
		{
			// The path is relative, so it resolves against the process current directory, which
			// parseParameter sets to the executable folder. If the file is missing, this
			// constructor throws outside the try and the exception propagates to getInstance.
			StreamReader sr				= new StreamReader( "Configuration.xml" );

			try
			{
				config					= sr.ReadToEnd();
			}
			catch( Exception ex )
			{
				MessageBox.Show( "Exception : " + ex.Message );
			}
			finally
			{
				sr.Close();
				sr						= null;
			}

			// An empty file skips parsing and leaves modelsHash empty, so every lookup returns
			// null.
			if( config != "" )
				parse();
		}

		private readonly string CONFIG_ROOT = "/config";
		private readonly string MODELS_ROOT = "/config/eqps";
		private readonly string RECIPE_ROOT = "/config/eqps/recipe";

		//===========================================================================================================
		private void parse()
		{
			XmlDocument xmlDoc			= new XmlDocument();
			// With no resolver, external DTDs and entities are not fetched while loading.
			xmlDoc.XmlResolver			= null;

			try
			{
				// Xml Config 파일을 로드한다.
				xmlDoc.LoadXml( config );

				// config 노드를 가져온다.
				XmlNode root			= xmlDoc.SelectSingleNode( CONFIG_ROOT );

				if( root != null )
				{
					parseModelNodes( root );					
				}
			}
			catch( Exception ex )
			{
				MessageBox.Show( "Exception : " + ex.Message );
			}
			xmlDoc						= null;
		}
		
		//===========================================================================================================
		private void parseModelNodes( XmlNode p_xmlNode )
		{
			try
			{
				// Model 설정을 가져온다.
				foreach ( XmlNode eqpNode in p_xmlNode )
				{
					try
					{
						TModel model			= new TModel();

						model.eqpId				= eqpNode.Attributes["eqid"].Value;
						model.streamNo			= eqpNode.Attributes["stream"].Value;
						model.functionNo		= eqpNode.Attributes["function"].Value;

						foreach ( XmlNode recipeNode in eqpNode )
						{
							TRecipe recipe		= new TRecipe();

							// Every recipe child must carry ppid. A child without it throws here,
							// which skips the Add below and drops the whole model.
							recipe.PPID			= recipeNode.Attributes["ppid"].Value;
							recipe.recipeData	= recipeNode.InnerText;

							model.arrRecipes.Add( recipe );
						}

						//해시테이블에 추가한다.
						modelsHash.Add( string.Format("{0}.{1}.{2}", model.eqpId, model.streamNo, model.functionNo), model );
					}
					catch(Exception ex)
					{
						// This is also reached when the same eqid.stream.function key appears
						// twice: Hashtable.Add throws on a duplicate key, so the first entry is
						// kept and the later one is reported.
						MessageBox.Show( "Exception : " + ex.Message );
					}

				}
			}
			catch( Exception ex )
			{
				MessageBox.Show( "Exception : " + ex.Message );
			}
		}
		
		//===========================================================================================================
		// 장비ID, Stream, Function으로 해시테이블을 찾아 PPID에 해당하는 Recipe를 리턴한다.
		//===========================================================================================================
		public TRecipe getRecipeInfo( string p_eqpId, string p_streamNo, string p_functionNo, string p_PPID )
		{
			TRecipe recipe				= null;			

			// The key uses the same format as when storing. For example, eqid "EQ01", stream "7"
			// and function "25" give the key "EQ01.7.25".
			string key					= string.Format( "{0}.{1}.{2}", p_eqpId, p_streamNo, p_functionNo );
			try
			{
				//key에 해당하는 키가 없으면 null 리턴
				if( modelsHash.ContainsKey( key ) )
				{
					TModel model			= (TModel)modelsHash[key];

					if( model != null )
					{
						if( model.arrRecipes != null)
						{
							// PPID가 일치하는 Recipe가 없으면 null 리턴
							for( int i=0; i<model.arrRecipes.Count; i++ )
							{
								TRecipe candidate	= (TRecipe)model.arrRecipes[i];
								
								// The match is exact and case-sensitive. The first recipe with
								// that PPID wins, and no match leaves recipe null.
								if( p_PPID == candidate.PPID )
								{
									recipe		= candidate;
									break;
								}
							}
						}
					}
				}
			}
			catch( Exception ex )
			{
				MessageBox.Show( "Exception : " + ex.Message );
			}

			return recipe;
		}
	}
}
