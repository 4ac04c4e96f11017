-- Initial schema. MigrationRunner runs it once, in one transaction, then its compatibility steps
-- add the later columns, the activity and update tables, and the library and artist views.

CREATE TABLE IF NOT EXISTS artists (
  artist_id TEXT PRIMARY KEY,
  screen_name TEXT NOT NULL,
  screen_name_lower TEXT NOT NULL UNIQUE,
  display_name TEXT,
  avatar_url TEXT,
  bio TEXT,
  profile_url TEXT NOT NULL DEFAULT '',
  status TEXT NOT NULL DEFAULT 'active',
  is_favorite INTEGER NOT NULL DEFAULT 0,
  is_pinned INTEGER NOT NULL DEFAULT 0,
  is_excluded_from_auto_sync INTEGER NOT NULL DEFAULT 0,
  imported_from_extension INTEGER NOT NULL DEFAULT 0,
  extension_last_updated_at TEXT,
  first_imported_at TEXT NOT NULL,
  last_seen_at TEXT,
  created_at TEXT NOT NULL,
  updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS artist_collection_status (
  artist_id TEXT PRIMARY KEY REFERENCES artists(artist_id) ON DELETE CASCADE,
  last_status TEXT,
  last_collected_at TEXT,
  next_eligible_sync_at TEXT,
  last_post_at TEXT,
  post_count INTEGER NOT NULL DEFAULT 0,
  media_count INTEGER NOT NULL DEFAULT 0,
  new_post_count INTEGER NOT NULL DEFAULT 0,
  new_media_count INTEGER NOT NULL DEFAULT 0,
  last_error_message TEXT
);

CREATE TABLE IF NOT EXISTS posts (
  post_id TEXT PRIMARY KEY,
  artist_id TEXT NOT NULL,
  post_url TEXT,
  text TEXT,
  is_pinned INTEGER NOT NULL DEFAULT 0,
  collected_at TEXT,
  is_new INTEGER NOT NULL DEFAULT 0,
  visible INTEGER NOT NULL DEFAULT 1,
  post_title TEXT,
  commentary_text TEXT,
  canonical_sort_value TEXT,
  first_seen_at TEXT,
  last_seen_at TEXT,
  source_page_type TEXT,
  source_page_url TEXT,
  created_at TEXT,
  updated_at TEXT
);

CREATE INDEX IF NOT EXISTS ix_posts_artist_id ON posts(artist_id);

CREATE TABLE IF NOT EXISTS media_items (
  media_id TEXT PRIMARY KEY,
  artist_id TEXT NOT NULL,
  post_id TEXT NOT NULL,
  media_type TEXT NOT NULL DEFAULT 'unknown',
  media_key TEXT,
  media_url TEXT,
  thumbnail_url TEXT,
  alt_text TEXT,
  is_new INTEGER NOT NULL DEFAULT 0,
  created_at TEXT
);

CREATE INDEX IF NOT EXISTS ix_media_items_artist_id ON media_items(artist_id);

-- One saved file per media item. Files indexed by the app carry local_path, relative_path and
-- sha256; rows imported from the extension carry local_file_path and file_hash.
CREATE TABLE IF NOT EXISTS media_files (
  file_id TEXT PRIMARY KEY DEFAULT (lower(hex(randomblob(16)))),
  media_id TEXT NOT NULL UNIQUE,
  artist_id TEXT,
  post_id TEXT,
  storage_root_id TEXT,
  saved_folder_id TEXT,
  media_type TEXT,
  original_url TEXT,
  final_image_url TEXT,
  suggested_file_name TEXT,
  local_path TEXT,
  relative_path TEXT NOT NULL DEFAULT '',
  file_name TEXT,
  local_file_path TEXT,
  file_hash TEXT,
  sha256 TEXT,
  file_size_bytes INTEGER,
  width INTEGER,
  height INTEGER,
  extension TEXT,
  media_status TEXT,
  visibility TEXT NOT NULL DEFAULT 'visible',
  selected INTEGER NOT NULL DEFAULT 1,
  order_index INTEGER,
  created_at TEXT NOT NULL,
  updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS thumbnail_cache (
  media_id TEXT PRIMARY KEY,
  thumbnail_path TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS library_favorites (
  media_id TEXT PRIMARY KEY,
  created_at TEXT
);

-- Each value is stored once; the second set of names reads the same row through generated columns.
CREATE TABLE IF NOT EXISTS download_queue (
  queue_id TEXT PRIMARY KEY,
  media_id TEXT NOT NULL,
  artist_id TEXT NOT NULL,
  post_id TEXT NOT NULL,
  screen_name_lower TEXT NOT NULL DEFAULT '',
  download_url TEXT NOT NULL,
  target_relative_path TEXT NOT NULL DEFAULT '',
  target_local_path TEXT NOT NULL DEFAULT '',
  display_name TEXT,
  media_type TEXT NOT NULL DEFAULT 'unknown',
  status TEXT NOT NULL DEFAULT 'queued',
  progress INTEGER NOT NULL DEFAULT 0,
  retries INTEGER NOT NULL DEFAULT 0,
  error_message TEXT,
  queued_at TEXT NOT NULL,
  started_at TEXT,
  finished_at TEXT,
  source_identity TEXT NOT NULL DEFAULT '',
  file_hash TEXT,
  file_size_bytes INTEGER,
  width INTEGER,
  height INTEGER,
  download_queue_id TEXT GENERATED ALWAYS AS (queue_id) VIRTUAL,
  final_image_url TEXT GENERATED ALWAYS AS (download_url) VIRTUAL,
  suggested_file_name TEXT GENERATED ALWAYS AS (COALESCE(display_name, '')) VIRTUAL,
  suggested_output_path TEXT GENERATED ALWAYS AS (target_relative_path) VIRTUAL,
  download_status TEXT GENERATED ALWAYS AS (status) VIRTUAL,
  downloaded_file_path TEXT GENERATED ALWAYS AS (target_local_path) VIRTUAL,
  retry_count INTEGER GENERATED ALWAYS AS (retries) VIRTUAL,
  last_attempted_at TEXT GENERATED ALWAYS AS (started_at) VIRTUAL,
  created_at TEXT GENERATED ALWAYS AS (queued_at) VIRTUAL,
  updated_at TEXT GENERATED ALWAYS AS (COALESCE(finished_at, started_at, queued_at)) VIRTUAL
);

CREATE INDEX IF NOT EXISTS ix_download_queue_artist_id ON download_queue(artist_id);

CREATE VIEW IF NOT EXISTS v_download_queue_summary AS
SELECT
  SUM(CASE WHEN status = 'queued' THEN 1 ELSE 0 END) AS queued,
  SUM(CASE WHEN status = 'downloading' THEN 1 ELSE 0 END) AS downloading,
  SUM(CASE WHEN status = 'complete' THEN 1 ELSE 0 END) AS complete,
  SUM(CASE WHEN status = 'failed' THEN 1 ELSE 0 END) AS failed,
  SUM(CASE WHEN status = 'deferred_storage_missing' THEN 1 ELSE 0 END) AS deferred_storage_missing
FROM download_queue;

CREATE TABLE IF NOT EXISTS collection_runs (
  run_id TEXT PRIMARY KEY,
  status TEXT,
  started_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS app_events (
  event_id TEXT PRIMARY KEY,
  event_type TEXT NOT NULL,
  severity TEXT NOT NULL,
  title TEXT NOT NULL,
  detail TEXT,
  related_artist_id TEXT,
  related_post_id TEXT,
  related_media_id TEXT,
  related_run_id TEXT,
  created_at TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS ix_app_events_created_at ON app_events(created_at DESC);

CREATE TABLE IF NOT EXISTS selector_diagnostics (
  diagnostic_id TEXT PRIMARY KEY,
  run_id TEXT,
  artist_id TEXT,
  screen_name_lower TEXT,
  page_url TEXT,
  selector_name TEXT,
  selector_value TEXT,
  match_count INTEGER NOT NULL DEFAULT 0,
  status TEXT NOT NULL,
  detail_json TEXT,
  created_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS screensaver_profiles (
  profile_id TEXT PRIMARY KEY,
  profile_name TEXT NOT NULL,
  mode TEXT NOT NULL,
  artist_scope TEXT,
  is_enabled INTEGER NOT NULL DEFAULT 1,
  interval_seconds INTEGER NOT NULL,
  shuffle_order INTEGER NOT NULL DEFAULT 1,
  created_at TEXT NOT NULL,
  updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS storage_roots (
  root_id TEXT PRIMARY KEY,
  root_kind TEXT NOT NULL,
  display_name TEXT NOT NULL,
  folder_name TEXT NOT NULL,
  absolute_path TEXT NOT NULL UNIQUE,
  previous_absolute_path TEXT,
  state TEXT NOT NULL,
  is_active INTEGER NOT NULL DEFAULT 0,
  is_extension_shared INTEGER NOT NULL DEFAULT 0,
  recovery_confidence INTEGER NOT NULL DEFAULT 0,
  created_at TEXT NOT NULL,
  updated_at TEXT NOT NULL,
  recovered_at TEXT
);

CREATE TABLE IF NOT EXISTS file_recovery_runs (
  recovery_run_id TEXT PRIMARY KEY,
  scope TEXT NOT NULL,
  status TEXT NOT NULL,
  reason TEXT NOT NULL,
  started_at TEXT NOT NULL,
  finished_at TEXT,
  roots_scanned INTEGER NOT NULL DEFAULT 0,
  folders_scanned INTEGER NOT NULL DEFAULT 0,
  files_scanned INTEGER NOT NULL DEFAULT 0,
  candidates_found INTEGER NOT NULL DEFAULT 0,
  files_relinked INTEGER NOT NULL DEFAULT 0,
  files_marked_missing INTEGER NOT NULL DEFAULT 0,
  top_candidate_path TEXT,
  top_candidate_score INTEGER NOT NULL DEFAULT 0,
  auto_applied INTEGER NOT NULL DEFAULT 0,
  error_message TEXT
);

CREATE TABLE IF NOT EXISTS file_recovery_candidates (
  candidate_id TEXT PRIMARY KEY,
  recovery_run_id TEXT NOT NULL REFERENCES file_recovery_runs(recovery_run_id) ON DELETE CASCADE,
  candidate_type TEXT NOT NULL,
  candidate_path TEXT NOT NULL,
  score INTEGER NOT NULL,
  evidence_json TEXT NOT NULL,
  user_selected INTEGER NOT NULL DEFAULT 0,
  applied INTEGER NOT NULL DEFAULT 0,
  created_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS file_location_history (
  history_id TEXT PRIMARY KEY,
  file_id TEXT NOT NULL,
  root_id TEXT NOT NULL,
  old_local_path TEXT NOT NULL,
  new_local_path TEXT NOT NULL,
  old_relative_path TEXT,
  new_relative_path TEXT,
  reason TEXT NOT NULL,
  recovery_run_id TEXT,
  changed_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS extension_folder_records (
  record_id TEXT PRIMARY KEY,
  artist_id TEXT NOT NULL,
  screen_name_lower TEXT NOT NULL,
  last_download_id INTEGER,
  last_relative_dir TEXT,
  last_absolute_dir TEXT,
  relative_dirs_json TEXT NOT NULL DEFAULT '[]',
  absolute_dirs_json TEXT NOT NULL DEFAULT '[]',
  recent_files_json TEXT NOT NULL DEFAULT '[]',
  imported_at TEXT NOT NULL,
  import_id TEXT
);

-- Written by the downloader report import.
CREATE TABLE IF NOT EXISTS import_log (
  import_id TEXT PRIMARY KEY,
  source_path TEXT NOT NULL,
  status TEXT NOT NULL,
  error_message TEXT,
  started_at TEXT NOT NULL,
  finished_at TEXT
);

CREATE TABLE IF NOT EXISTS import_raw_snapshots (
  snapshot_id TEXT PRIMARY KEY,
  import_id TEXT NOT NULL REFERENCES import_log(import_id) ON DELETE CASCADE,
  section_key TEXT NOT NULL,
  raw_json TEXT NOT NULL,
  created_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS artist_screen_name_history (
  artist_id TEXT NOT NULL REFERENCES artists(artist_id) ON DELETE CASCADE,
  screen_name TEXT NOT NULL,
  source TEXT NOT NULL,
  first_seen_at TEXT NOT NULL,
  last_seen_at TEXT NOT NULL,
  PRIMARY KEY (artist_id, screen_name)
);

CREATE TABLE IF NOT EXISTS extension_folders (
  folder_id TEXT PRIMARY KEY,
  folder_key TEXT NOT NULL UNIQUE,
  folder_name TEXT,
  raw_json TEXT NOT NULL,
  import_id TEXT,
  created_at TEXT NOT NULL,
  updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS extension_download_history (
  history_id TEXT PRIMARY KEY,
  artist_id TEXT NOT NULL,
  screen_name_lower TEXT NOT NULL,
  source_media_key TEXT NOT NULL,
  downloaded_at TEXT NOT NULL,
  raw_timestamp_ms INTEGER NOT NULL,
  import_id TEXT,
  raw_json TEXT NOT NULL,
  created_at TEXT NOT NULL,
  UNIQUE (screen_name_lower, source_media_key)
);

-- Written by the extension document import.
CREATE TABLE IF NOT EXISTS app_state (
  state_id INTEGER PRIMARY KEY CHECK (state_id = 1),
  last_import_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS workspace_settings (
  settings_id INTEGER PRIMARY KEY CHECK (settings_id = 1),
  download_root TEXT,
  updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS saved_folders (
  saved_folder_id TEXT PRIMARY KEY,
  folder_path TEXT NOT NULL,
  folder_label TEXT,
  folder_kind TEXT NOT NULL,
  is_default INTEGER NOT NULL DEFAULT 0,
  is_readable INTEGER NOT NULL DEFAULT 1,
  scan_status TEXT NOT NULL,
  files_found_count INTEGER NOT NULL DEFAULT 0,
  media_scanned_count INTEGER NOT NULL DEFAULT 0,
  missing_media_count INTEGER NOT NULL DEFAULT 0,
  last_error TEXT,
  created_at TEXT NOT NULL,
  updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS followed_artists (
  artist_id TEXT PRIMARY KEY,
  platform TEXT NOT NULL,
  screen_name TEXT NOT NULL,
  screen_name_lower TEXT NOT NULL UNIQUE,
  display_name TEXT,
  profile_url TEXT,
  avatar_url TEXT,
  last_seen_at TEXT,
  followed_at TEXT,
  status TEXT NOT NULL,
  notes TEXT,
  created_at TEXT NOT NULL,
  updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS import_jobs (
  import_id TEXT PRIMARY KEY,
  source_type TEXT NOT NULL,
  status TEXT NOT NULL,
  artist_count INTEGER NOT NULL DEFAULT 0,
  post_count INTEGER NOT NULL DEFAULT 0,
  media_count INTEGER NOT NULL DEFAULT 0,
  started_at TEXT NOT NULL,
  finished_at TEXT,
  error_message TEXT
);

CREATE TABLE IF NOT EXISTS thumbnails (
  thumbnail_id TEXT PRIMARY KEY,
  media_id TEXT NOT NULL,
  thumbnail_path TEXT NOT NULL,
  width INTEGER,
  height INTEGER,
  created_at TEXT NOT NULL
);
