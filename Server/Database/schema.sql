-- One table per kind of record: an id and the record as jsonb.
CREATE TABLE IF NOT EXISTS users (id serial PRIMARY KEY, data jsonb NOT NULL);
CREATE TABLE IF NOT EXISTS server_role_members (id serial PRIMARY KEY, data jsonb NOT NULL);
CREATE TABLE IF NOT EXISTS leave_types (id serial PRIMARY KEY, data jsonb NOT NULL);
CREATE TABLE IF NOT EXISTS leaves (id serial PRIMARY KEY, data jsonb NOT NULL);
CREATE TABLE IF NOT EXISTS notifications (id serial PRIMARY KEY, data jsonb NOT NULL);
CREATE TABLE IF NOT EXISTS teams (id serial PRIMARY KEY, data jsonb NOT NULL);
CREATE TABLE IF NOT EXISTS categories (id serial PRIMARY KEY, data jsonb NOT NULL);
CREATE TABLE IF NOT EXISTS timelines (id serial PRIMARY KEY, data jsonb NOT NULL);
-- Stored settings: one JSON tree per scope, e.g. 'Global' or 'User:5'.
CREATE TABLE IF NOT EXISTS settings (scope text PRIMARY KEY, data jsonb NOT NULL);
-- Activity that the desktop trackers upload, one row per activity of a timeline: e.g. 'Active' or
-- 'Away' on a computer-usage timeline, a tag combination such as 'Project A, Design' on a tag
-- timeline. Times are local times of the timeline's owner.
CREATE TABLE IF NOT EXISTS activities (id bigserial PRIMARY KEY, timeline_key text NOT NULL, name text NOT NULL, start_time timestamp NOT NULL, end_time timestamp NOT NULL);
